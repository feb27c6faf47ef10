/*
 * Drives the plug-in's auto-updater against a local catalog server inside a temporary game root.
 * The constructor points BepInEx's Paths at that root and copies the updater's assembly in as the
 * plug-in. Update serves the catalog and calls Start on that copy, and each test then checks the
 * captured log and the plug-in file. Dispose puts the former root back and deletes the folder,
 * since Paths is static.
 */
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using FMTalvoRio.Updater;

namespace TrainingAssistant.Tests;

public class UpdaterTests : IDisposable
{
    const string Id = "TrainingAssistant.FM27";
    static readonly byte[] NewBuild = Encoding.UTF8.GetBytes("build 1.0.3");

    readonly string formerRoot = Paths.GameRootPath;
    readonly string root = Directory.CreateTempSubdirectory("updater").FullName;
    readonly string plugin;
    readonly byte[] running;

    public UpdaterTests()
    {
        Paths.UseGameRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        plugin = Path.Combine(Paths.BepInExRootPath, "plugins", "TrainingAssistant.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)!);
        // The updater's own assembly is copied in as the plug-in file, and running keeps its bytes
        // to compare with what stays in place or is moved to .old.
        File.Copy(typeof(PluginAutoUpdater).Assembly.Location, plugin);
        running = File.ReadAllBytes(plugin);
    }

    public void Dispose()
    {
        Paths.UseGameRoot(formerRoot);
        Directory.Delete(root, true);
    }

    // Serves the catalog (if any) and runs the updater of the plug-in loaded from the plugins folder,
    // as the loader loads it; gives what it logged.
    async Task<string> Update(string? catalog)
    {
        var web = Directory.CreateDirectory(Path.Combine(root, "web")).FullName;
        await using var server = await CatalogServer.Start(web);
        if (catalog != null)
        {
            File.WriteAllText(Path.Combine(web, "catalog.json"), catalog);
            File.WriteAllBytes(Path.Combine(web, "TrainingAssistant-1.0.3.dll"), NewBuild);
            // The updater reads the catalog address from this config file; with catalog null the
            // file is never written, which is what gives the updates-off case.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "FMTalvoRio.Updater.txt"), server.Urls.First() + "/catalog.json\n");
        }
        // Loading by path yields an assembly apart from the test's reference, so the type is found
        // by its full name and Start is invoked by reflection.
        var start = Assembly.LoadFile(plugin).GetType(typeof(PluginAutoUpdater).FullName!)!.GetMethod("Start")!;
        var console = Console.Out;
        var log = new StringWriter();
        // The updater's log lines reach Console, so Out is swapped for a StringWriter and restored
        // in finally even when Start throws.
        Console.SetOut(log);
        try
        {
            await (Task)start.Invoke(null, new object[] { Id, "1.0.2", new ManualLogSource("Training Assistant") })!;
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    /// <summary>
    /// The triple-dollar raw string keeps the JSON's single braces literal and interpolates only
    /// inside three braces; every entry names the same file and only the version changes.
    /// </summary>
    static string Entry(string version) =>
        $$$"""{"{{{Id}}}": {"version": "{{{version}}}", "url": "TrainingAssistant-1.0.3.dll"}}""";

    [Fact]
    public async Task NewerVersionStandsInPlaceOfThePluginsFileWithTheOldOneMovedAside()
    {
        var log = await Update(Entry("1.0.3"));

        Assert.Contains("1.0.3 installed", log);
        Assert.Equal(NewBuild, File.ReadAllBytes(plugin));
        Assert.Equal(running, File.ReadAllBytes(plugin + ".old"));
    }

    [Fact]
    public async Task SameVersionChangesNothing()
    {
        var log = await Update(Entry("1.0.2"));

        Assert.Contains("up to date", log);
        Assert.Equal(running, File.ReadAllBytes(plugin));
        // A single file in the folder shows that no .old copy or download was left beside the
        // plug-in.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(plugin)!));
    }

    [Fact]
    public async Task NoAddressSetLogsThatUpdatesAreOff()
    {
        var log = await Update(null);

        Assert.Contains("updates are off", log);
        Assert.Equal(running, File.ReadAllBytes(plugin));
    }

    [Fact]
    public async Task UnreadableCatalogGivesALogLineAndNoException()
    {
        var log = await Update("not a catalog");

        Assert.Contains("update failed", log);
        Assert.Equal(running, File.ReadAllBytes(plugin));
    }
}
