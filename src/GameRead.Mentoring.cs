/*
 * Reads live game data by holding game values under named path roots with GameData.Hold and then
 * asking ReadAll for dotted paths below those roots, with results handled in callbacks. Each
 * reader first holds shared values such as team, Human and date under a scope and reads a top
 * level. It then copies each list item into its own numbered node and reads that item's fields in
 * another batch. Plans and responsibility groups only go to the logger. Mentoring reads chain
 * asynchronously: players in batches of four, teams one after another, then eligibility and
 * optional person values before done is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SI.Core;
namespace TrainingAssistant;
internal static partial class GameRead
{
    // Plans read on the Human's TrainingCalendar: the first category,
    // whether it is valid, the category dropdown, the list of schedules and
    // the first schedule; then each category's schedules, with the rows of
    // the last category logged field by field.
    private static void DumpPlans(string scope, TeamFacts team, TypedValue date, Dictionary<string, TypedValue> top)
    {
        // Without a Human nothing is held or read; the method logs and returns.
        var human = Get(top, HumanPath);
        if (human == null) { TrainingAssistantPlugin.Logger.LogInfo("[Training] dev plans: no human"); return; }
        // These Holds must come before ReadAll, because every requested path starts with one of
        // these roots, such as scope + ".Human.TrainingCalendar".
        GameData.Hold(scope + ".team", team.Reference, KeepNodes);
        GameData.Hold(scope + ".Human", human, KeepNodes);
        GameData.Hold(scope + ".date", date, KeepNodes);
        var calendar = scope + ".Human.TrainingCalendar";
        ReadAll(new[]
        {
            calendar + ".FirstTrainingScheduleCategory",
            calendar + ".IsTrainingScheduleCategoryValid",
            calendar + ".TrainingScheduleCategoryDropdown",
            calendar + ".TrainingSchedules",
            calendar + ".FirstTrainingSchedule",
            calendar + ".FirstTrainingSchedule.Name",
        }, values =>
        {
            var first = Get(values, calendar + ".FirstTrainingScheduleCategory");
            // Every part uses null-conditional access, so a missing answer logs empty text or
            // "none" instead of throwing.
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev plans {team.Name}: first category {first?.Get()?.GetIl2CppType().FullName} '{first?.AsString()}' [{IdsOf(first)}] valid={Get(values, calendar + ".IsTrainingScheduleCategoryValid")?.AsString()} dropdown={GameData.AsList(Get(values, calendar + ".TrainingScheduleCategoryDropdown"))?.Count.ToString() ?? "none"} list={GameData.AsList(Get(values, calendar + ".TrainingSchedules"))?.Count.ToString() ?? "none"} first schedule [{IdsOf(Get(values, calendar + ".FirstTrainingSchedule"))}] {ScreenWeek.ReadableName(Get(values, calendar + ".FirstTrainingSchedule.Name")?.AsString())}");
            var categories = GameData.AsList(Get(values, calendar + ".TrainingScheduleCategoryDropdown"));
            for (var i = 0; categories != null && i < categories.Count; i++)
            {
                // A for loop shares one variable across iterations, so the nested callbacks need
                // this copy to see this category's number rather than the final count.
                var index = i;
                var category = TypedValue.CreateCopyFrom(categories[i]);
                // Each category gets its own roots, for example scope "X" and i = 2 give "XC2".
                // The same calendar path is then read under a root that also holds this category.
                var inner = $"{scope}C{i}";
                GameData.Hold(inner + ".team", team.Reference, KeepNodes);
                GameData.Hold(inner + ".Human", human, KeepNodes);
                GameData.Hold(inner + ".date", date, KeepNodes);
                GameData.Hold(inner + ".trainingschedulecategory", category, KeepNodes);
                var withCategory = inner + ".Human.TrainingCalendar";
                ReadAll(new[]
                {
                    withCategory + ".TrainingSchedules",
                    inner + ".trainingschedulecategory.Name", inner + ".trainingschedulecategory.Display",
                    inner + ".trainingschedulecategory.DisplayValue",
                }, listed =>
                {
                    var rows = GameData.AsList(Get(listed, withCategory + ".TrainingSchedules"));
                    TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev category {index} {category.Get()?.GetIl2CppType().Name} name='{Get(listed, inner + ".trainingschedulecategory.Name")?.AsString()}' display='{Get(listed, inner + ".trainingschedulecategory.Display")?.AsString()}' value='{Get(listed, inner + ".trainingschedulecategory.DisplayValue")?.AsString()}': list={rows?.Count.ToString() ?? "none"}");
                    // With no list, the category line logs list=none and no row reads are made.
                    if (rows == null) return;
                    // Eight fields per row, so 3 rows make 24 paths in a single ReadAll.
                    var rowFields = new[] { "Name", "ScheduleIndex", "DescriptionShort", "Description", "EventData", "EventData.unid", "UniqueId", "TrainingScheduleName" };
                    var fields = new List<string>();
                    for (var r = 0; r < rows.Count; r++)
                    {
                        // Each row is copied and held as inner.RowN so that its fields can be
                        // addressed as paths.
                        GameData.Hold($"{inner}.Row{r}", TypedValue.CreateCopyFrom(rows[r]), KeepNodes);
                        fields.AddRange(rowFields.Select(f => $"{inner}.Row{r}.{f}"));
                    }
                    ReadAll(fields, cells =>
                    {
                        for (var r = 0; r < rows.Count; r++)
                        {
                            // Rows are read for every category, but only the last one logs them;
                            // with 4 categories only index 3 logs.
                            if (index == categories.Count - 1)
                            {
                                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev category {index} plan {r}: " + string.Join(" | ", rowFields.Select(f => $"{f}=" + DevRecorder.Describe(Get(cells, $"{inner}.Row{r}.{f}")))));
                            }
                        }
                    }, null);
                }, null);
            }
        }, null);
    }

    // Responsibility groups per tab: each tab's name, then every group in
    // its list held and read with who is in charge and what the human may change.
    private static void DevTabs(int reading, Il2CppSystem.Collections.Generic.List<TypedValue> tabs, Dictionary<string, TypedValue> items)
    {
        // Nine fields per group. The same array builds the paths and labels the logged values, so
        // both stay in the same order.
        var fields = new[] { "ResponsibilityName", "ResponsibilityGroupID", "ResponsibilityGroupTeamType", "ResponsibilityGroupContextTeam.Name", "ResponsibilityGroupContextTeam.UniqueId", "IsUserInControl", "CanHumanChange", "CanHumanTakeControl", "StaffMemberInCharge.Name" };
        var paths = new List<string>();
        // Tab, node and ids are recorded when each group is held, so the single callback can label
        // every group without rereading the lists.
        var groupNodes = new List<(int tab, string node, string ids)>();
        for (var c = 0; c < tabs.Count; c++)
        {
            // Tab names and group lists come from items the caller already read under Scope + "R"
            // + reading + ".Tab" + c.
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev tab {c}: {ScreenWeek.ReadableName(Get(items, $"{Scope}R{reading}.Tab{c}.ResponsibilityName")?.AsString())}");
            var groups = GameData.AsList(Get(items, $"{Scope}R{reading}.Tab{c}.ResponsibilityGroupList"));
            for (var h = 0; groups != null && h < groups.Count; h++)
            {
                // For example reading = 1, c = 0, h = 2 gives Scope + "R1.Tab0G2".
                var node = $"{Scope}R{reading}.Tab{c}G{h}";
                var group = TypedValue.CreateCopyFrom(groups[h]);
                GameData.Hold(node, group, KeepNodes);
                groupNodes.Add((c, node, IdsOf(group)));
                paths.AddRange(fields.Select(f => node + "." + f));
            }
        }
        // One ReadAll covers every group of every tab.
        ReadAll(paths, groupValues =>
        {
            foreach (var (tab, node, ids) in groupNodes)
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev tab {tab} group: " + string.Join(" | ", fields.Select(f =>
                {
                    var value = Get(groupValues, node + "." + f);
                    // When ReadableName yields null, the value's ToString is logged instead.
                    return f + "=" + (ScreenWeek.ReadableName(value?.AsString()) ?? value?.ToString());
                })) + " | ids[" + ids + "]");
            }
        }, null);
    }

    // A team's players available for training, read four at a time with
    // the coach as judge; the groups follow only when asked for.
    private static void MentoringWithTop(string scope, TeamFacts team, bool youth, bool withGroups, Action<MentoringFacts> done, Dictionary<string, TypedValue> top)
    {
        // Here the Human is optional and is held only when present.
        var human = Get(top, HumanPath);
        if (human != null)
        {
            GameData.Hold(scope + ".Human", human, KeepNodes);
        }
        GameData.Hold(scope + ".team", team.Reference, KeepNodes);
        var players = scope + ".team.PlayersAvailableForTraining";
        var coachPath = scope + ".team.AssistantManagerOrBestCoach";
        ReadAll(new[] { players, coachPath }, found =>
        {
            var list = GameData.AsList(Get(found, players));
            // With no list, done still runs with empty players and groups, so the caller always
            // gets its callback.
            if (list == null)
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] mentoring read {team.Name}: no list of players");
                done(new MentoringFacts(team, Array.Empty<MentoringPlayer>(), Array.Empty<MentoringGroupFacts>()));
                return;
            }
            var read = new List<MentoringPlayer>();
            // Counts, per field, how many players returned a non-null value. Every field starts at
            // zero.
            var answered = MentoringFields.ToDictionary(f => f, _ => 0);

            void Finish()
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] mentoring read {team.Name}: {read.Count} players; answered: " + string.Join(", ", answered.Select(a => $"{a.Key} {a.Value}")));
                if (!withGroups)
                {
                    done(new MentoringFacts(team, read, Array.Empty<MentoringGroupFacts>()));
                    return;
                }
                // Groups are read only for callers that asked for them. done runs once that read
                // answers.
                MentoringGroups(team, groups => done(new MentoringFacts(team, read, groups)));
            }

            void ReadFrom(int from)
            {
                if (from >= list.Count) { Finish(); return; }
                // Batches hold at most four players. With 10 players they are 0–3, 4–7 and 8–9,
                // then from = 12 reaches Finish.
                var indexes = Enumerable.Range(from, Math.Min(SquadBatch, list.Count - from)).ToList();
                var paths = new List<string>();
                foreach (var index in indexes)
                {
                    var s = $"{scope}.S{index}";
                    var player = TypedValue.CreateCopyFrom(list[index]);
                    GameData.Hold(s + ".team", team.Reference, KeepNodes);
                    GameData.Hold(s + ".player", player, KeepNodes);
                    // The same player value is held as both player and person. Fields are read
                    // through the person root.
                    GameData.Hold(s + ".person", player, KeepNodes);
                    // The coach comes from the first read and is held as judge only when it was
                    // found.
                    var coach = Get(found, coachPath);
                    if (coach != null)
                    {
                        GameData.Hold(s + ".judge", coach, KeepNodes);
                    }
                    if (human != null)
                    {
                        GameData.Hold(s + ".Human", human, KeepNodes);
                    }
                    paths.AddRange(MentoringFields.Select(f => s + ".person." + f));
                }
                // The subset of paths matching OptionalPath is passed to ReadAll as a second list.
                ReadAll(paths, values =>
                {
                    foreach (var index in indexes)
                    {
                        var s = $"{scope}.S{index}.person.";
                        foreach (var name in MentoringFields)
                        {
                            if (Get(values, s + name) != null) answered[name]++;
                        }
                        // Each player is built from a fresh copy of the list item. Its field
                        // lookup reads from this batch's values.
                        read.Add(ToMentoringPlayer(TypedValue.CreateCopyFrom(list[index]), youth, field => Get(values, s + field)));
                    }
                    // The next batch starts from GameData.After with zero delay instead of
                    // directly inside this callback.
                    GameData.After(0f, () => ReadFrom(from + SquadBatch));
                }, paths.Where(OptionalPath).ToList());
            }

            // Starts the chain. Finish runs only after the last batch has answered.
            ReadFrom(0);
        }, null);
    }

    // The first team with its groups, then every youth team without, then
    // who is eligible; the people's stored values load alongside when wanted.
    private static void MentoringFromTeams(IReadOnlyList<TeamFacts> teams, bool withMemory, Action<MentoringInput> done)
    {
        // Takes the team flagged FirstTeam, or else the first team given. An empty list ends at
        // once with empty input.
        var first = teams.FirstOrDefault(t => t.FirstTeam) ?? teams.FirstOrDefault();
        if (first == null)
        {
            done(new MentoringInput(Array.Empty<MentoringCandidate>(), Array.Empty<MentoringFacts>(), null, null));
            return;
        }
        var youths = YouthTeams(teams);
        // The first team is read with youth false and groups on; youth teams later use youth true
        // and no groups.
        Mentoring(first, false, true, firstFacts =>
        {
            var read = new List<MentoringFacts> { firstFacts };
            // ReadNext is called again from each team's callback, so youth teams are read one at a
            // time in list order.
            var next = 0;

            void ReadNext()
            {
                if (next < youths.Count)
                {
                    Mentoring(youths[next++], true, false, facts =>
                    {
                        read.Add(facts);
                        ReadNext();
                    });
                    return;
                }
                // After the last youth team, eligibility is read for the first team.
                MentoringEligible(first, eligible =>
                {
                    // Collects distinct person numbers from all teams read and skips players whose
                    // Person is 0.
                    var people = read.SelectMany(t => t.Players).Where(p => p.Person != 0L).Select(p => p.Person).Distinct().ToList();
                    // With memory, PersonMemory runs on a worker task; otherwise a completed task
                    // holding null stands in.
                    var memory = withMemory ? Task.Run(() => PersonMemory(people)) : Task.FromResult<Dictionary<long, PersonValues>>(null);
                    // Finishing waits until MentoringInputReady reports the task ready, with 15f
                    // passed to GameData.When.
                    GameData.When(() => MentoringInputReady(memory), 15f, () => FinishMentoringInput(done, first, read, eligible, people, memory));
                });
            }

            ReadNext();
        });
    }
}
