/*
 * Checks that PlanStore writes a season plan to one JSON file per club and manager, named
 * club-manager, in the folder that PlanStore.Folder names, and loads it back intact. A file that
 * will not parse is moved aside under a longer name, and one holding another club's plan is gone
 * from its path; either way the requested pair gets an empty plan.
 */
using TrainingAssistant;

public class PlanStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and no plan from
    /// another test leaks in.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "plans-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Folder is static, so it must point at this test's folder before any Load or Save.
    /// </summary>
    public PlanStoreTests() => PlanStore.Folder = folder;

    /// <summary>
    /// Directory.Delete throws when the folder is missing; the first test leaves one behind through
    /// Save and the second creates it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void A_saved_plan_loads_back_with_its_teams_weeks_and_mentoring()
    {
        var plan = PlanStore.Load(12, 34);
        Assert.Empty(plan.Teams);
        Assert.Equal(HarvestLevel.Off, plan.Harvest);

        plan.Harvest = HarvestLevel.B;
        var team = plan.Team(5001);
        team.Objective = Objective.Physical;
        team.Types["2026-10-05"] = CalendarType.OnLoan;
        team.HandEdited["2026-10-05"] = [[0, 300, 301]];
        team.Approved.Add("2026-10-05");
        plan.MentoringWaiting.Add(new MentoringWaiting { Name = "G1", Sent = "2026-10-05", Players = [7, 8], Names = ["A", "B"] });
        PlanStore.Save(plan);

        var loaded = PlanStore.Load(12, 34);
        Assert.Equal(HarvestLevel.B, loaded.Harvest);
        var back = loaded.Team(5001);
        Assert.Equal(Objective.Physical, back.Objective);
        Assert.Equal(CalendarType.OnLoan, back.Types["2026-10-05"]);
        Assert.Equal([0, 300, 301], back.HandEdited["2026-10-05"][0]);
        Assert.Contains("2026-10-05", back.Approved);
        Assert.Equal([7L, 8L], loaded.MentoringWaiting[0].Players);
        Assert.Equal(["12-34.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void A_broken_or_mismatched_file_is_set_aside_and_a_fresh_plan_begins()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "12-34.json");
        // A cut-off JSON text that cannot be parsed.
        File.WriteAllText(path, "{ \"Club\": 12, \"Teams\": ");

        var fresh = PlanStore.Load(12, 34);
        Assert.Equal((12L, 34L), (fresh.Club, fresh.Manager));
        Assert.Empty(fresh.Teams);
        Assert.False(File.Exists(path));
        var aside = Assert.Single(Directory.GetFiles(folder, "12-34.json.ruim-*"));
        Assert.Equal("{ \"Club\": 12, \"Teams\": ", File.ReadAllText(aside));

        // A valid plan saved for club 99 and then renamed to club 12's file, so its contents no
        // longer match its name.
        PlanStore.Save(new SeasonPlan { Club = 99, Manager = 34 });
        File.Move(Path.Combine(folder, "99-34.json"), path);
        Assert.Empty(PlanStore.Load(12, 34).Teams);
        Assert.False(File.Exists(path));
    }
}
