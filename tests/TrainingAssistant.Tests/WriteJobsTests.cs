/*
 * Runs the planner's write jobs end to end. Each test writes a sample world and a saved season
 * plan into a temporary folder, starts the runner as a separate dotnet process, feeds it a script
 * of commands on standard input and reads everything it printed. Assertions then read that output
 * (element dumps, data paths, log lines) and the plan the plug-in saved back through PlanStore.
 * Helper arrays build the common command prefixes: opening the planner from the calendar, then
 * building and approving a week.
 */
using System.Text.Json.Nodes;

namespace TrainingAssistant.Tests;

// The write jobs from their start in the planner window, on the sample world in the runner, down to
// what the game holds after them and what the plan saves.
public class WriteJobsTests
{
    /// <summary>
    /// Club and Manager key the saved plan in PlanStore; FirstTeam and Youth are the teams the data
    /// paths read at TrainingTeams indexes 0 and 1.
    /// </summary>
    const long Club = 300, Manager = 9001, FirstTeam = 5001, Youth = 5002;
    /// <summary>
    /// The key of the sample game's current week, in the form the plan's Written and Approved sets
    /// hold it.
    /// </summary>
    const string ThisWeek = "2026-08-03";

    // A game on the sample world, changed as a test needs, with the plan the player saved before. The
    // runner plays it in a process of its own, as the plug-in keeps its state for the one game.
    internal sealed class Game
    {
        /// <summary>
        /// Each Game gets its own temporary folder, holding the edited world, the plan folder and
        /// any schedule files the runner writes.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("write-jobs").FullName;
        readonly string world;

        public Game(Action<JsonNode>? world = null, Action<SeasonPlan>? plan = null)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")))!;
            // The world edit runs on the parsed JSON before it is written out, so the runner
            // starts from the changed world.
            world?.Invoke(data);
            this.world = Path.Combine(Folder, "world.json");
            File.WriteAllText(this.world, data.ToJsonString());
            // PlanStore.Folder is static, so Plan below reads from this Game's folder only while
            // no other Game has been built since.
            PlanStore.Folder = Path.Combine(Folder, "BepInEx", "config", "TrainingAssistant");
            var saved = new SeasonPlan { Club = Club, Manager = Manager };
            plan?.Invoke(saved);
            PlanStore.Save(saved);
        }

        // Runs the commands from the game's start, and gives what the runner printed.
        public string Play(params string[] commands)
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory,
            };
            // The runner gets its own path, the world file and the game folder as its three
            // arguments.
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Run.dll"), world, Folder }) start.ArgumentList.Add(argument);
            using var runner = System.Diagnostics.Process.Start(start)!;
            // Reading starts before any command is written, so the runner cannot stall on a full
            // output pipe while the test is still feeding its input.
            var output = runner.StandardOutput.ReadToEndAsync();
            foreach (var command in commands.Append("quit")) runner.StandardInput.WriteLine(command);
            // A runner still going after 180 seconds fails the test here instead of hanging it.
            Assert.True(runner.WaitForExit(180_000));
            return output.Result;
        }

        /// <summary>
        /// Loads the plan from disk on each call, so it shows what the runner saved.
        /// </summary>
        public TeamPlan Plan(long team) => PlanStore.Load(Club, Manager).Team(team);
    }

    // The planner opened from the calendar's button, the week built from the plan, and approved.
    internal static readonly string[] OpenPlanner = { "screen calendar", "frames 30", "click training-assistant-button", "wait 4" };

    /// <summary>
    /// Opens the planner, builds the plan and clicks the approval button named by which, then waits
    /// for the writes.
    /// </summary>
    static string[] Approve(string which = "Approve week") => OpenPlanner.Concat(new[] { "click Build plan", "wait 2", "click " + which, "wait 8" }).ToArray();

    // The first team's objective and calendar chosen; the youth team marked to take the plan too, or
    // left out.
    static void Planned(SeasonPlan plan, bool youthToo = false)
    {
        plan.Team(FirstTeam).Objective = Objective.Balanced;
        plan.Team(FirstTeam).CalendarChosen = true;
        plan.Team(FirstTeam).Marked = true;
        plan.Team(Youth).CalendarChosen = true;
        // Youth's calendar is chosen either way; youthToo decides only whether it is marked to
        // take the plan.
        plan.Team(Youth).Marked = youthToo;
    }

    [Fact]
    public void The_button_stands_beside_the_month_on_another_month_page_too()
    {
        var output = new Game().Play("screen calendar", "frames 30", "click Next", "frames 30", "show MonthSelector");

        // Only the output after the September label is searched, so the button must show on the
        // month reached by Next.
        Assert.Contains("#training-assistant-button", output[output.IndexOf("\"September 2026\"")..]);
    }

    [Fact]
    public void Approving_a_week_writes_it_for_each_marked_team_shows_it_in_the_game_and_saves_it_as_written()
    {
        var game = new Game(plan: plan => Planned(plan, youthToo: true));
        // The two Escapes and five frames leave the planner for the game's calendar before it is
        // shown.
        var output = game.Play(Approve().Concat(new[] { "show", "key Escape", "key Escape", "frames 5", "show calendar",
            "data Human.Club.TrainingTeams.0.TeamTraining.CurrentWeekTraining", "data Human.Club.TrainingTeams.1.TeamTraining.CurrentWeekTraining" }).ToArray());

        Assert.Contains("Training applied", output);
        // Data dumps of a week start with "[Mon" and come in the order of the data commands, so
        // entry 0 is the first team and entry 1 the youth team.
        var weeks = output.Split('\n').Where(line => line.StartsWith("[Mon")).ToList();
        foreach (var (team, index) in new[] { (FirstTeam, 0), (Youth, 1) })
        {
            var plan = game.Plan(team);
            Assert.Contains(ThisWeek, plan.Written);
            var thursday = plan.WrittenDays[ThisWeek][3];
            // Entries 13 to 15 are Thursday's three slots, which fits four entries a day with the
            // day's name first: 3 × 4 + 1 = 13.
            Assert.Equal(thursday.Select(id => SessionCatalog.Get(id).Name), weeks[index].Trim('[', ']').Split(", ")[13..16]);
        }
        // The calendar on screen shows the first team's Thursday, 6 August.
        var shown = output[output.LastIndexOf("#Calendar")..];
        // In the calendar dump, the text between the labels "6" and "7" belongs to that Thursday,
        // and it must name the first team's first Thursday slot.
        Assert.Contains($"\"{SessionCatalog.Get(game.Plan(FirstTeam).WrittenDays[ThisWeek][3][0]).Name}\"", shown.Split("\"6\"")[1].Split("\"7\"")[0]);
    }

    [Fact]
    public void Approving_the_season_writes_every_week_left()
    {
        var game = new Game(plan: plan => Planned(plan));
        // The extra wait leaves time for every remaining week to be written.
        game.Play(Approve("Approve season").Append("wait 20").ToArray());

        var plan = game.Plan(FirstTeam);
        Assert.True(plan.Approved.Count > 1);
        Assert.Equal(plan.Approved.OrderBy(w => w), plan.Written.OrderBy(w => w));
    }

    [Fact]
    public void Taking_the_training_over_from_the_charge_warning_lets_the_week_go_in()
    {
        // Handing the first responsibility group to the staff is what raises the charge warning.
        var game = new Game(world => world["data"]!["Human"]!["Club"]!["TeamSettingsEditSession"]!["ResponsibilityTabList"]![0]!
            ["ResponsibilityGroupList"]![0]!["IsUserInControl"] = false, plan => Planned(plan));
        var output = game.Play(OpenPlanner.Concat(new[] { "show", "click Take the training", "wait 3",
            "data Human.Club.TeamSettingsEditSession.ResponsibilityTabList.0.ResponsibilityGroupList.0.IsUserInControl",
            "click Build plan", "wait 2", "click Approve week", "wait 8" }).ToArray());

        Assert.Contains("The training is with the assistant", output);
        Assert.Contains("\nTrue\n", output);
        Assert.Contains(ThisWeek, game.Plan(FirstTeam).Written);
    }

    [Fact]
    public void With_a_marked_team_left_to_the_staff_the_teams_dialog_applies_the_open_team_though_it_is_not_marked()
    {
        var game = new Game(world => world["data"]!["Human"]!["Club"]!["TeamSettingsEditSession"]!["ResponsibilityTabList"]![0]!
            ["ResponsibilityGroupList"]![1]!["IsUserInControl"] = false, plan =>
        {
            Planned(plan, youthToo: true);
            // The first team is left unmarked while the youth team, handed to the staff by the
            // world edit, stays marked.
            plan.Team(FirstTeam).Marked = false;
        });
        game.Play(Approve().Concat(new[] { "click Apply to 1 team", "wait 8" }).ToArray());

        Assert.Contains(ThisWeek, game.Plan(FirstTeam).Written);
    }

    [Fact]
    public void A_week_approved_in_the_saved_plan_is_written_on_the_day_change_of_a_new_session_and_saved_as_written()
    {
        const string nextWeek = "2026-08-17";
        var game = new Game(plan: plan =>
        {
            Planned(plan);
            plan.Team(FirstTeam).Approved.Add(nextWeek);
        });
        // Moving the date and opening the message screen makes the game change day, which is when
        // the saved approval is written.
        game.Play("screen calendar", "wait 3", "day 2026-08-12", "screen message", "wait 8");

        Assert.Contains(nextWeek, game.Plan(FirstTeam).Written);
    }

    [Fact]
    public void The_planner_opened_while_the_day_change_reads_the_next_team_keeps_the_week_written_before_it_saved()
    {
        const string nextWeek = "2026-08-17";
        var game = new Game(plan: plan =>
        {
            Planned(plan, youthToo: true);
            plan.Team(FirstTeam).Approved.Add(nextWeek);
            plan.Team(Youth).Approved.Add(nextWeek);
        });
        // The first team's week is in the game by frame 362; the youth team is read over the next ten.
        game.Play("screen calendar", "wait 3", "day 2026-08-12", "screen message", "frames 183", "click training-assistant-button", "wait 6");

        // The first team's write finished before the planner opened, so it is saved; the youth
        // team, still being read, is not.
        Assert.Contains(nextWeek, game.Plan(FirstTeam).Written);
        Assert.DoesNotContain(nextWeek, game.Plan(Youth).Written);
    }

    [Fact]
    public void Without_a_calendar_to_read_the_week_is_saved_as_a_schedule_file_to_import()
    {
        var game = new Game(world =>
        {
            // With TrainingCalendar removed from every team, there is no calendar for the write to
            // read.
            foreach (var team in world["data"]!["Human"]!["Club"]!["TrainingTeams"]!.AsArray()) team!.AsObject().Remove("TrainingCalendar");
        }, plan =>
        {
            Planned(plan);
            plan.Team(FirstTeam).Approved.Add("2026-08-10");
        });
        game.Play("screen calendar", "wait 4");

        // The fallback is a schedule file named by week and team id in the Schedules folder, and
        // the week is not counted as written.
        Assert.True(File.Exists(Path.Combine(game.Folder, "Schedules", $"TA 2026-08-10 {FirstTeam}.fmf")));
        Assert.DoesNotContain("2026-08-10", game.Plan(FirstTeam).Written);
    }

    // One team, or two marked teams, where the lead's calendar is on screen again when its weeks are
    // read back.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_week_the_game_does_not_take_gives_the_reason_and_stays_unwritten(bool youthToo)
    {
        // An empty SessionTypes object is what makes the game refuse the week, with one team or
        // two.
        var game = new Game(world => world["data"]!["SessionTypes"] = new JsonObject(), plan => Planned(plan, youthToo));
        var output = game.Play(Approve().Concat(new[] { "wait 6", "show" }).ToArray());

        Assert.Contains("The training did not go in", output);
        Assert.Contains("the game's calendar did not change", output);
        Assert.DoesNotContain("is in the game's calendar", output);
        Assert.DoesNotContain(ThisWeek, game.Plan(FirstTeam).Written);
    }

    [Fact]
    public void With_the_preset_on_a_written_week_sets_the_team_intensity_for_each_condition_level()
    {
        var game = new Game(plan: plan =>
        {
            Planned(plan);
            plan.Harvest = HarvestLevel.A;
        });
        var output = game.Play(Approve().Append("data Human.Club.TrainingTeams.0.TeamTraining.IntensityRows").ToArray());

        Assert.Contains(ThisWeek, game.Plan(FirstTeam).Written);
        // The last printed line starting "[{" is the intensity rows dump; split on "}, {" it gives
        // one row per condition level, five in all.
        var rows = output.Split('\n').Last(line => line.StartsWith("[{")).Split("}, {");
        Assert.Equal(5, rows.Length);
        Assert.Contains("Double Intensity", rows[4]);
        Assert.Contains("No pitch or gym work", rows[0]);
    }

    [Fact]
    public void Applying_individual_training_sends_the_chosen_changes_and_reports_what_the_game_took()
    {
        // The physio recommends half intensity for the first team's goalkeeper, who trains at normal; the
        // tactic suggests another role for the defensive midfielder.
        var game = new Game(world => world["data"]!["Human"]!["Club"]!["TrainingTeams"]![0]!["PlayersAvailableForTraining"]![0]!
            ["PlayerTraining"]!["TrainingIntensityOrRest"]!["IntensityRecommendation"] = 10000, plan => Planned(plan));
        var output = game.Play(OpenPlanner.Concat(new[] { "click Individual training", "wait 4", "click Select All", "wait 1", "click Apply", "wait 8", "show",
            "data Human.Club.TrainingTeams.0.PlayersAvailableForTraining.0.PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue" }).ToArray());

        Assert.Contains("The individual training of 2 players is in the game.", output);
        // The last line printed is the goalkeeper's DisplayValue, read after the apply.
        Assert.Equal("Half", output.Trim().Split('\n')[^1].Trim());
    }

    [Fact]
    public void Creating_mentoring_groups_moves_the_youths_up_keeps_their_groups_waiting_and_creates_them_once_they_arrive()
    {
        var game = new Game(plan: plan => Planned(plan));
        var output = game.Play(OpenPlanner.Concat(new[] { "click Mentoring", "wait 6", "click Include the youth teams", "wait 4", "click Generate groups", "wait 6",
            "click Move 3 young players up to the first team", "wait 6", "data Human.Club.TrainingTeams.1.PlayersAvailableForTraining",
            "key Escape", "frames 5", "key Escape", "frames 5", "day 2026-08-06", "screen message", "wait 2", "screen calendar", "frames 30",
            "click training-assistant-button", "wait 5", "click Create the remaining group", "wait 8", "show", "data Human.Club.TrainingTeams.0.MentoringGroups" }).ToArray());

        // The youth team's three players moved first; once a day had passed the planner offered the
        // group that waited for them, and it went into the game with its mentor and both youths.
        Assert.DoesNotContain("no shown element", output);
        // An empty list printed on a line of its own is the youth team's players after the move.
        Assert.Contains("\n[]\n", output);
        Assert.Contains("Mentoring groups created", output);
        // Only the text after this marker in the last printed line, the created group's fields, is
        // checked.
        var made = output.Trim().Split('\n')[^1].Split("(1835493732=2)")[1];
        Assert.Contains("Name: TA Rui Coelho", made);
        Assert.Contains("MentoringGroupPlayerOne: (1685218662=7001)", made);
        Assert.Contains("MentoringGroupPlayerThree: (1685218662=7103)", made);
        // Once created, the group no longer waits in the saved plan.
        Assert.DoesNotContain(PlanStore.Load(Club, Manager).MentoringWaiting, group => group.Name == "TA Rui Coelho");
    }
}
