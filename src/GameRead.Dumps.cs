/*
 * Reads training state from the running game through nested ReadAll calls. Each step holds the
 * values found so far under named nodes with GameData.Hold, then reads paths below those nodes in
 * its callback, and the next step starts inside that callback. Every read draws a fresh number
 * from the shared readings counter, so its nodes sit under Scope + "R" + number and stay apart
 * from those of other reads. Results go back through done callbacks (schedules, responsibility
 * group, owner ids, today's date) or are written to the log or to a file under the BepInEx root.
 * The team dumps first get the team list through ReadTeams and pick a team by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using SI.Bindable;
using SI.Core;
using SI.Interop;

namespace TrainingAssistant;

internal static partial class GameRead
{
    // The schedules the calendar lists for each schedule category on a date, by readable name.
    public static void Schedules(
        TeamFacts team,
        TypedValue date,
        Action<IReadOnlyDictionary<string, TypedValue>, TypedValue?> done)
    {
        // Taking a new number gives this call its own scope. For example, if readings was 4, the
        // scope is Scope + "R5", and category 2 later gets Scope + "R5C2".
        int reading = ++readings;
        string scope = $"{Scope}R{reading}";
        Dictionary<string, TypedValue> listed = new();

        ReadAll(new[] { HumanPath }, top =>
        {
            TypedValue? human = Get(top, HumanPath);
            // With no human there is nothing to read the calendar from, so done gets the empty
            // dictionary and a null control.
            if (human is null) { done(listed, null); return; }
            // Team, human and date are held under the scope so that the calendar paths below can
            // be read through scope + ".Human".
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            GameData.Hold(scope + ".Human", human, KeepNodes);
            GameData.Hold(scope + ".date", date, KeepNodes);

            string calendar = scope + ".Human.TrainingCalendar";
            ReadAll(new[]
            {
                calendar + ".TrainingScheduleCategoryDropdown",
                calendar + ".GeneralTrainingHumanControlled",
            }, values =>
            {
                var categories = GameData.AsList(Get(values, calendar + ".TrainingScheduleCategoryDropdown"));
                TypedValue? control = Get(values, calendar + ".GeneralTrainingHumanControlled");
                // A missing or empty category list, or a missing control flag, ends the read early
                // with the same empty result and null control as a missing human.
                if (categories is null || categories.Count == 0 || control is null)
                { done(listed, null); return; }

                // Counts the categories still waiting for their schedule cells, so that done runs
                // once, after the last one has finished.
                int left = categories.Count;
                for (int c = 0; c < categories.Count; c++)
                {
                    // Each category gets its own node holding its own copy of team, human, date
                    // and category. Its TrainingSchedules read is made through that node, so each
                    // category's list comes from its own node.
                    string each = $"{scope}C{c}";
                    GameData.Hold(each + ".team", team.Reference, KeepNodes);
                    GameData.Hold(each + ".Human", human, KeepNodes);
                    GameData.Hold(each + ".date", date, KeepNodes);
                    GameData.Hold(each + ".trainingschedulecategory",
                        TypedValue.CreateCopyFrom(categories[c]), KeepNodes);

                    ReadAll(new[]
                    {
                        each + ".Human.TrainingCalendar.TrainingSchedules",
                    }, rowsRead =>
                    {
                        // When the schedule list is missing, no rows are held and the paths list
                        // stays empty.
                        var rows = GameData.AsList(Get(rowsRead, each + ".Human.TrainingCalendar.TrainingSchedules"));
                        var paths = new List<string>();
                        for (int r = 0; rows is not null && r < rows.Count; r++)
                        {
                            // Each row is copied and held under its own node, so that its Name and
                            // EventData can be read by path in one batch.
                            GameData.Hold($"{each}.Row{r}", TypedValue.CreateCopyFrom(rows[r]), KeepNodes);
                            paths.Add($"{each}.Row{r}.Name");
                            paths.Add($"{each}.Row{r}.EventData");
                        }

                        ReadAll(paths, cells =>
                        {
                            for (int r = 0; rows is not null && r < rows.Count; r++)
                            {
                                // A row without event data is skipped and adds no entry.
                                TypedValue? data = Get(cells, $"{each}.Row{r}.EventData");
                                if (data is not null)
                                    listed.TryAdd(ScreenWeek.ReadableName(Get(cells, $"{each}.Row{r}.Name")?.AsString()), data);
                            }
                            // The last category to finish passes the combined dictionary and the
                            // control flag to done.
                            if (--left == 0) done(listed, control);
                        });
                    });
                }
            });
        });
    }

    /// <summary>What each responsibility is called, who holds it, and whether the human controls it and may
    /// change it, written to the log.</summary>
    public static void DumpResponsibility(TeamFacts team)
    {
        int reading = ++readings;
        string scope = $"{Scope}R{reading}";
        ReadAll(new[] { HumanPath }, top =>
        {
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            // The human value is held even when Get finds nothing; the rest of this dump does not
            // check for that.
            GameData.Hold(scope + ".Human", Get(top, HumanPath), KeepNodes);
            string calendar = scope + ".Human.TrainingCalendar";
            ReadAll(new[]
            {
                SessionPath + ".CanUndo",
                SessionPath + ".CanRedo",
                SessionPath + ".TrainingResponsibilityGroup.IsUserInControl",
                SessionPath + ".TrainingResponsibilityGroup.CanHumanChange",
                SessionPath + ".TrainingResponsibilityGroup.CanHumanTakeControl",
                SessionPath + ".TrainingResponsibilityGroup.ResponsibilityList",
                calendar + ".GeneralTrainingHumanControlled",
                calendar + ".CanPasteTrainingWeek",
            }, values =>
            {
                // Logs every scalar value and skips the responsibility list. The key is shortened
                // by turning SessionPath into "S" and removing the scope, and the value is shown
                // as a string, or through ToString when there is no string form.
                foreach (var kv in values)
                    if (!kv.Key.EndsWith("List"))
                        TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev resp {kv.Key.Replace(SessionPath, "S").Replace(scope, "")} = {kv.Value?.AsString() ?? kv.Value?.ToString()}");
                var items = GameData.AsList(Get(values, SessionPath + ".TrainingResponsibilityGroup.ResponsibilityList"));
                if (items is null) return;
                // A second reading number keeps the per-item nodes apart from the first scope and
                // from other reads.
                int second = ++readings;
                var paths = new List<string>();
                string[] fields = { "ResponsibilityName", "IsUserInControl", "CanHumanChange", "CanHumanTakeControl", "StaffMemberInCharge.Name" };
                for (int i = 0; i < items.Count; i++)
                {
                    string each = $"{Scope}R{second}.I{i}";
                    // Each responsibility item is copied and held as its own node, so that the
                    // five fields can be read below it.
                    GameData.Hold(each, TypedValue.CreateCopyFrom(items[i]), KeepNodes);
                    foreach (string f in fields) paths.Add(each + "." + f);
                }
                ReadAll(paths, received =>
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        string node = $"{Scope}R{second}.I{i}.";
                        // Writes one line per item, with the fields in array order, such as
                        // "ResponsibilityName=... | IsUserInControl=...".
                        TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev resp {i}: " +
                            string.Join(" | ", fields.Select(f => f + "=" + ScreenWeek.ReadableName(Get(received, node + f)?.AsString()))));
                    }
                });
            });
        });
    }

    /// <summary>
    /// Formats a reference's id entries as "ID=Value" pairs joined by spaces, for example "3=10
    /// 7=22". A null value, or one that is not an InteropReference, gives "(no reference)".
    /// </summary>
    private static string IdsOf(TypedValue? value)
    {
        var id = (value is not null && !value.IsNull ? value.Get()?.TryCast<InteropReference>() : null)?.m_id;
        if (id is null) return "(no reference)";
        var parts = new List<string>();
        for (int i = 0; i < id.Count; i++) parts.Add($"{id[i].ID}={id[i].Value}");
        return string.Join(" ", parts);
    }

    /// <summary>Logs the training weeks every team holds: the current and next week and the last week's
    /// template name.</summary>
    public static void DumpTeamWeeks()
    {
        ReadTeams(teams =>
        {
            foreach (var team in teams)
            {
                string name = team.Name;
                // Each team gets its own scope, so the five TeamTraining reads of different teams
                // don't collide.
                int reading = ++readings;
                string scope = $"{Scope}R{reading}";
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                string[] fields =
                {
                    "CurrentWeekTraining",
                    "FMCTrainingCurrentWeekTraining",
                    "FMCTrainingNextWeekTraining",
                    "FMCNextWeekTrainingFocus",
                    "LastWeekTrainingTemplateName",
                };
                List<string> paths = fields.Select(f => scope + ".team.TeamTraining." + f).ToList();

                ReadAll(paths, values =>
                {
                    foreach (string field in fields)
                    {
                        TypedValue? held = Get(values, scope + ".team.TeamTraining." + field);
                        // A field may hold either a list of sessions or a single value, and the
                        // log line below handles both.
                        var rows = GameData.AsList(held);
                        var sessions = new List<string>();
                        // Logs at most 32 entries of a list, though the full count is still
                        // printed.
                        for (int i = 0; rows is not null && i < rows.Count && i < 32; i++)
                            sessions.Add(ScreenWeek.ReadableName(rows[i]?.AsString()) ?? "?");
                        TrainingAssistantPlugin.Logger.LogInfo(
                            $"[Training] dev {name} {field}: " +
                            (rows is not null
                                ? $"list {rows.Count}: " + string.Join(" / ", sessions)
                                : ScreenWeek.ReadableName(held?.AsString()) ?? "(none)"));
                    }
                });
            }
        });
    }

    /// <summary>
    /// Gives "-" for a missing value, the readable name when it is non-empty, and otherwise the raw
    /// string.
    /// </summary>
    private static string Words(TypedValue? value)
    {
        return value is null ? "-" : ScreenWeek.ReadableName(value.AsString()) is { Length: > 0 } words ? words : value.AsString();
    }

    public static void DumpIndividualFile(int teamIndex)
    {
        ReadTeams(teams =>
        {
            // teamIndex indexes the list in the order ReadTeams supplies it.
            TeamFacts team = teams[teamIndex];
            int reading = ++readings;
            string scope = $"{Scope}R{reading}";
            List<string> output = new();
            ReadAll(new[] { HumanPath, FirstTeamFlagPath }, top =>
            {
            });
        });
    }

    /// <summary>Writes to a file, for every pitch slot in and out of possession, the position the tactic gives
    /// it and the roles its dropdown offers.</summary>
    public static void DumpSlotRoles(int teamIndex)
    {
        ReadTeams(teams =>
        {
            TeamFacts team = teams[teamIndex];
            string scope = $"{Scope}R{++readings}";
            ReadAll(new[] { HumanPath, FirstTeamFlagPath }, top =>
            {
                GameData.Hold(scope + ".Human", Get(top, HumanPath), KeepNodes);
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                // The first-team flag read from FirstTeamFlagPath is held under the node name
                // "Boolean".
                GameData.Hold(scope + ".Boolean", Get(top, FirstTeamFlagPath), KeepNodes);

                ReadAll(new[] { scope + ".team.Tactic" }, found =>
                {
                    TypedValue? tactic = Get(found, scope + ".team.Tactic");
                    // Without a tactic nothing is written and no file is made.
                    if (tactic is null) return;
                    var paths = SlotNodes.Paths(PlayersOnPitch, tactic, scope);
                ReadAll(paths, values =>
                {
                    var lines = new List<string>();
                    foreach (var path in paths)
                        lines.Add(path.Substring(scope.Length + 1) + "\t" + DevRecorder.Describe(Get(values, path)));
                    // Overwrites training_slots.txt with two lines per slot for each possession
                    // state, which makes 4 × PlayersOnPitch lines.
                    System.IO.File.WriteAllLines(
                        System.IO.Path.Combine(Paths.BepInExRootPath, "training_slots.txt"),
                        lines);
                    TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev file done, {lines.Count} lines");
                });
                });
            });
        });
    }

    /// <summary>The pitch slots of a tactic, in and out of possession, held under a scope.</summary>
    private static class SlotNodes
    {
        /// <summary>Holds every slot's nodes and gives the two paths read for each slot.</summary>
        internal static List<string> Paths(int players, TypedValue tactic, string scope)
        {
            var paths = new List<string>();
            foreach (bool possession in new[] { true, false })
            {
                for (int slot = 0; slot < players; slot++)
                {
                    string each = $"{scope}.Slot{(possession ? "I" : "O")}{slot}";
                    // Each slot node holds its index, the possession flag (each under two
                    // spellings) and the tactic, and both reads for the slot are made through
                    // that node's tactic.
                    GameData.Hold(each + ".TeamSelectionIndex", TypedValue.Create(slot), KeepNodes);
                    GameData.Hold(each + ".teamselectionindex", TypedValue.Create(slot), KeepNodes);
                    GameData.Hold(each + ".InPossession", TypedValue.Create(possession), KeepNodes);
                    GameData.Hold(each + ".inpossession", TypedValue.Create(possession), KeepNodes);
                    GameData.Hold(each + ".T", tactic, KeepNodes);
                    paths.Add(each + ".T.PositionFromTeamSelectionIndex");
                    paths.Add(each + ".T.AvailableRolesDropdown");
                }
            }
            return paths;
        }
    }

    public static void DumpTacticSlots(int teamIndex)
    {
        ReadTeams(teams =>
        {
            TeamFacts team = teams[teamIndex];
            int reading = ++readings;
            string scope = $"{Scope}R{reading}";
            ReadAll(new[] { HumanPath, FirstTeamFlagPath }, top =>
            {
            });
        });
    }

    public static void DumpPaths(int teamIndex, int playerIndex, IReadOnlyList<string> fields)
    {
        ReadTeams(teams =>
        {
            TeamFacts team = teams[teamIndex];
            string scope = $"{Scope}R{++readings}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            string players = scope + ".team.PlayersAvailableForTraining";
            string coach = scope + ".team.AssistantManagerOrBestCoach";

            ReadAll(new[] { players, coach }, top =>
            {
            });
        });
    }

    public static void DumpIndividual(int teamIndex)
    {
        ReadTeams(teams =>
        {
            TeamFacts team = teams[teamIndex];
            int reading = ++readings;
            string scope = $"{Scope}R{reading}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);

            string playersPath = scope + ".team.PlayersAvailableForTraining";
            string coachPath = scope + ".team.AssistantManagerOrBestCoach";
            // The improvement and regression counts are read from the team's individual training
            // overview.
            string overview = scope + ".team.TeamTraining.IndividualTrainingOverview";
            string[] fields =
            {
                playersPath,
                coachPath,
                overview + ".PlayerImprovementCount",
                overview + ".PlayerRegressionCount",
            };

            ReadAll(fields, values =>
            {
            });
        });
    }

    /// <summary>Reads one player's training target role and name, with the team's coach held as judge.</summary>
    public static void DumpIndividualPlayer(int teamIndex, int playerIndex)
    {
        ReadTeams(teams =>
        {
            TeamFacts team = teams[teamIndex];
            int reading = ++readings;
            string scope = $"{Scope}R{reading}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            string playersPath = scope + ".team.PlayersAvailableForTraining";
            string coachPath = scope + ".team.AssistantManagerOrBestCoach";

            ReadAll(new[] { playersPath, coachPath }, top =>
            {
                var players = GameData.AsList(Get(top, playersPath));
                // When the player list is missing or the index is past its end, this returns
                // without holding or reading anything.
                if (players is null || playerIndex >= players.Count) return;
                TypedValue player = TypedValue.CreateCopyFrom(players[playerIndex]);
                string single = scope + ".One";
                GameData.Hold(single + ".team", team.Reference, KeepNodes);
                GameData.Hold(single + ".player", player, KeepNodes);
                // The same player copy is held as both "player" and "person". The role and name
                // reads go through "person".
                GameData.Hold(single + ".person", player, KeepNodes);
                TypedValue? judge = Get(top, coachPath);
                // The coach is held as judge only when the coach read returned a value.
                if (judge is not null) GameData.Hold(single + ".judge", judge, KeepNodes);
                string role = single + ".person.PlayerTraining.TrainingPosition.TargetRole";

                ReadAll(new[] { role, single + ".person.Name" }, values =>
                    {
                    });
            });
        });
    }

    public static void DumpCalendarTargets()
    {
        ReadTeams(teams =>
        {
            foreach (var team in teams)
            {
                // Logs each team's name and first-team flag, with the reference ids of the team
                // and of its calendar side by side.
                Calendar(team, calendar => TrainingAssistantPlugin.Logger.LogInfo(
                    $"[Training] dev target {team.Name} first={team.FirstTeam} " +
                    $"team[{IdsOf(team.Reference)}] calendar[{IdsOf(calendar)}]"));
            }
        });
    }

    public static void DumpSchedules(TeamFacts team, TypedValue date)
    {
        // Draws a reading number like the other reads, which gives this call its own scope.
        int reading = ++readings;
        string scope = $"{Scope}R{reading}";
        ReadAll(new[] { HumanPath }, _ =>
        {
        });
    }

    /// <summary>What the responsibility tab view holds: each tab's name and the responsibility groups
    /// under it.</summary>
    public static void DumpResponsibilityTabs()
    {
        ReadAll(new[] { SessionPath + ".ResponsibilityTabList", MainTeamIdPath }, top =>
        {
            // Logs the main team's id as read from MainTeamIdPath, through GameData.Number.
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev Human.Team.UniqueId = {GameData.Number(Get(top, MainTeamIdPath))}");
            var tabs = GameData.AsList(Get(top, SessionPath + ".ResponsibilityTabList"));
            // A missing tab list is logged and ends the dump.
            if (tabs is null) { TrainingAssistantPlugin.Logger.LogInfo("[Training] dev no tab list"); return; }
            int reading = ++readings;
            var paths = new List<string>();
            for (int i = 0; i < tabs.Count; i++)
            {
                // Each tab is copied and held under its own Tab node, so that its name and group
                // list can be read in one batch.
                GameData.Hold($"{Scope}R{reading}.Tab{i}", TypedValue.CreateCopyFrom(tabs[i]), KeepNodes);
                paths.Add($"{Scope}R{reading}.Tab{i}.ResponsibilityName");
                paths.Add($"{Scope}R{reading}.Tab{i}.ResponsibilityGroupList");
            }
            ReadAll(paths, received =>
            {
            });
        });
    }

    public static void TrainingResponsibility(TeamFacts team, Action<TypedValue?, TypedValue?> done)
    {
        // A team's own responsibility group, where it has one, is used before the session's.
        string group = SessionPath + ".TrainingResponsibilityGroup";
        // done receives the responsibility group first and the session second. team may be null,
        // in which case the session's group is used.
        ReadAll(new[] { SessionPath, group }, values => done(
            team?.TrainingGroup ?? Get(values, group),
            Get(values, SessionPath)));
    }

    public static void Owner(Action<long, long> done)
    {
        // done receives the club id first and the human id second. A missing or non-numeric id
        // becomes 0.
        ReadAll(new[] { "Human.UniqueId", "Human.Club.UniqueId" }, values =>
            done(GameData.Number(Get(values, "Human.Club.UniqueId")) ?? 0,
                GameData.Number(Get(values, "Human.UniqueId")) ?? 0));
    }

    public static void Today(Action<DateOnly?> done)
    {
        ReadAll(new[] { "Game.CurrentGameDay" }, values => done(ToDate(Get(values, "Game.CurrentGameDay"))));
    }

    private static DateOnly? ToDate(TypedValue? value)
    {
        // Falls back to ToString when the value has no string form, before SeasonRules parses it.
        string? text = value?.AsString() ?? value?.ToString();
        DateOnly? parsed = SeasonRules.DateOfGameText(text);
        // A date that cannot be parsed is logged with its raw text and passed on as null.
        if (parsed is null)
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] the game's date reads \"{text}\"");
        return parsed;
    }

    private static long? ReferenceField(TypedValue? value, uint field)
    {
        // Returns the Value of the first id entry whose ID matches field. It returns null when
        // there is no reference or no entry matches.
        var id = (value is not null && !value.IsNull ? value.Get()?.TryCast<InteropReference>() : null)?.m_id;
        for (int i = 0; id is not null && i < id.Count; i++)
            if (id[i].ID == field) return id[i].Value;
        return null;
    }

    /// <summary>
    /// The readable name of the value's string, or whatever ReadableName gives for null when there
    /// is no value.
    /// </summary>
    private static string? Text(TypedValue? value) => ScreenWeek.ReadableName(value?.AsString());

    /// <summary>The teams that are not the first team and belong to an age group.</summary>
    public static List<TeamFacts> YouthTeams(IReadOnlyList<TeamFacts> teams) => teams.Where(t => !t.FirstTeam && t.AgeGroup).ToList();

    /// <summary>The person number held in the reference's identifying fields.</summary>
    private static long PersonNumber(TypedValue? reference)
    {
        // Like ReferenceField with a fixed field, but it returns 0 instead of null when no
        // reference or matching entry exists.
        var id = (reference is not null && !reference.IsNull ? reference.Get()?.TryCast<InteropReference>() : null)?.m_id;
        for (int i = 0; id is not null && i < id.Count; i++)
            if (id[i].ID == PersonNumberField) return id[i].Value;
        return 0;
    }
}
