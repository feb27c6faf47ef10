using System.Reflection;
using System.Runtime.Loader;

namespace TrainingAssistant.Tests;

// The runner's host on the sample world, driven as the README's walk-through drives it.
public class RunnerTests
{
    static string Beside(string file) => Path.Combine(AppContext.BaseDirectory, file);

    // The runner, its host and the plug-in load in a context of their own, as in a process of their
    // own: the game they play shares no state with the other tests.
    sealed class OwnProcess() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name) =>
            File.Exists(Beside(name.Name + ".dll")) ? LoadFromAssemblyPath(Beside(name.Name + ".dll")) : null;
    }

    [Fact]
    public void TheSampleWorldWalkThroughPlacesTheButtonOpensThePlanClosesOnEscapeAndPlacesTheWeekCard()
    {
        var process = new OwnProcess();
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        dynamic runner;
        try
        {
            runner = Activator.CreateInstance(process.LoadFromAssemblyPath(Beside("Run.dll")).GetType("Run.Runner")!,
                Beside("world.json"), Directory.CreateTempSubdirectory("runner").FullName, null)!;
        }
        finally { Console.SetOut(console); }
        Assert.Contains("[Training] 1.0.2 loaded", log.ToString());
        string Do(string command) => runner.Do(command);

        Do("screen calendar");
        Do("wait 2");
        var row = Do("show MonthSelector").Split('\n');
        var button = Array.FindIndex(row, line => line.Contains("#training-assistant-button"));
        Assert.True(button > Array.FindIndex(row, line => line.Contains("#MonthDropdown")), string.Join('\n', row));
        // Painted gold by the game's primary-button class, as the world's skin gives it.
        Assert.Contains("gradient #B8962E-#8C6F1C", row[button + 1]);

        Assert.StartsWith("clicked VisualElement #training-assistant-button", Do("click training-assistant-button"));
        Do("wait 3");
        var window = Do("show training-assistant-window");
        Assert.Contains("\"SEASON 2026/27\"", window);
        Assert.Contains("\"4-2-3-1 Gegenpress\"", window);
        Assert.Contains("\"Under 19s\"", window);
        // The window's own gold is the one the plug-in read off the game's classes.
        Assert.Contains("back #B8962E", window);

        Do("key escape");
        Assert.Equal("no shown element \"training-assistant-window\"", Do("show training-assistant-window"));

        Do("screen message");
        Do("wait 2");
        var grid = Do("show MessageLayout").Split('\n');
        // The card stands right of the last tile, its top and height the tile's.
        Assert.Contains(grid, line => line.StartsWith("  VisualElement .layout-tile-default [1032,672 360x182]"));
        Assert.Contains(grid, line => line.StartsWith("  VisualElement #training-assistant-card") && line.Contains("[1392,672 464x182]"));
        process.Unload();
    }
}
