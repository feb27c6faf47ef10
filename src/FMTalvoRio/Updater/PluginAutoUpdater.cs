/*
 * Keeps the plug-in up to date. Start returns at once; in the background it reads the catalog's
 * address from a setting file in the loader's config folder, fetches the catalog (a JSON object
 * that gives each plug-in id its newest version and the address of that build) and, when the
 * catalog's version is newer, downloads the build into the place of the plug-in's own file for the
 * next start. The running file is moved aside, since a loaded file can't be overwritten on
 * Windows. Every outcome, failures included, becomes a log line.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;

namespace FMTalvoRio.Updater;

// Procura no catálogo uma versão mais nova do mod e a deixa no lugar do arquivo para o próximo início.
public static class PluginAutoUpdater
{
    /// <summary>
    /// In the loader's config folder; its first line is the catalog's address. Without it, or with
    /// that line empty, updates are off.
    /// </summary>
    private const string SettingFile = "FMTalvoRio.Updater.txt";

    /// <summary>
    /// Returns the background work, which never faults; the plug-in discards it.
    /// </summary>
    public static Task Start(string catalogId, string version, ManualLogSource log)
    {
        return Task.Run(async () =>
        {
            try
            {
                await Update(catalogId, version, log);
            }
            catch (Exception e)
            {
                log.LogWarning($"[Updater] {catalogId}: update failed: {e.Message}");
            }
        });
    }

    private static async Task Update(string catalogId, string version, ManualLogSource log)
    {
        string setting = Path.Combine(Paths.ConfigPath, SettingFile);
        string address = File.Exists(setting) ? File.ReadLines(setting).FirstOrDefault()?.Trim() ?? "" : "";
        if (address.Length == 0)
        {
            log.LogInfo($"[Updater] no catalog address in {setting}; updates are off");
            return;
        }
        var catalog = new Uri(address);
        using var http = new HttpClient();
        using var json = JsonDocument.Parse(await http.GetStringAsync(catalog));
        if (!json.RootElement.TryGetProperty(catalogId, out JsonElement entry))
        {
            log.LogInfo($"[Updater] {catalogId} is not in the catalog; nothing to update");
            return;
        }
        string newest = entry.GetProperty("version").GetString() ?? "";
        if (Version.Parse(newest) <= Version.Parse(version))
        {
            log.LogInfo($"[Updater] {catalogId} {version} is up to date (catalog: {newest})");
            return;
        }
        // The build's address may be relative to the catalog's.
        byte[] build = await http.GetByteArrayAsync(new Uri(catalog, entry.GetProperty("url").GetString()));
        string file = typeof(PluginAutoUpdater).Assembly.Location;
        File.WriteAllBytes(file + ".new", build);
        File.Move(file, file + ".old", true);
        File.Move(file + ".new", file);
        log.LogInfo($"[Updater] {catalogId} {newest} installed in place of {version}; it loads at the next start");
    }
}
