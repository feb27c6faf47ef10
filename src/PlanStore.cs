/*
 * Keeps one JSON file per club and manager pair in Folder, which must be set before any call. Load
 * gives a fresh plan when no file exists. An unreadable or mismatched file is renamed aside with a
 * timestamp and replaced by a fresh plan. Save writes a temporary file and then moves it over the
 * old one, so an interrupted write leaves the previous file whole.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TrainingAssistant;

internal static class PlanStore
{
    public static string Folder;
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Example: club 12 and manager 34 give "12-34.json".
    /// </summary>
    static string PathOf(long club, long manager) => Path.Combine(Folder, $"{club}-{manager}.json");

    public static SeasonPlan Load(long club, long manager)
    {
        var path = PathOf(club, manager);
        if (!File.Exists(path)) return new SeasonPlan { Club = club, Manager = manager };
        try
        {
            var plan = JsonSerializer.Deserialize<SeasonPlan>(File.ReadAllText(path), Options);
            // A file naming a different club or manager, or with no Teams, is set aside just like
            // one that fails to parse.
            if (plan is not null && plan.Club == club && plan.Manager == manager && plan.Teams is not null) return plan;
        }
        catch (JsonException) { /* broken record: keep it aside to look at, and begin again */ }
        // With overwrite set, a second failure in the same minute replaces the copy set aside
        // before it.
        File.Move(path, $"{path}.ruim-{DateTime.Now:yyyyMMddHHmm}", overwrite: true);
        return new SeasonPlan { Club = club, Manager = manager };
    }

    public static void Save(SeasonPlan plan)
    {
        Directory.CreateDirectory(Folder);
        var path = PathOf(plan.Club, plan.Manager);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(plan, Options));
        File.Move(temp, path, overwrite: true);
    }
}
