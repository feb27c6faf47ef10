/*
 * Reads training-related game state by binding dotted paths to the game's bindable references and
 * collecting the latest value each one reports, always through callbacks rather than return values.
 * ReadAll (GameRead.ReadAll) is the core: it binds a batch of paths, stores a copy of each path's latest
 * value and calls back once the values have settled. The public readers chain several ReadAll rounds,
 * holding each intermediate value as a named node under a per-read scope so that the next round's
 * paths can start from it. Each read takes a fresh number from the shared readings counter, so the
 * nodes it holds never share names with those of other reads still in progress. Results become the
 * mod's record types or are passed on as raw typed values, and one reader also writes a name into
 * the custom schedule draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;

using Il2CppInterop.Runtime;

using SI.Bindable;
using SI.Bindable.Reference;
using SI.Core;

namespace TrainingAssistant {
    static partial class GameRead {
        /// <summary>
        /// Prefix for every held node; a read numbered n works under Scope + "R" + n, so the third
        /// read holds its team as "TrainingAssistant.Read.R3.team".
        /// </summary>
        const string Scope = "TrainingAssistant.Read.";
        const string TeamsPath = "Human.Club.TrainingTeams";   // every team the user trains
        const string FirstTeamPath = "Human.Team";             // the first team
        const string HumanPath = "Human";                       // the save's player: has CustomTrainingSchedule, the squad's training draft
        const string FirstTeamFlagPath = "Human.Team.IsFirstTeam";
        /// <summary>
        /// Begins with a dot so it can be appended to a read's scope, after the team has been held
        /// as scope + ".team".
        /// </summary>
        const string InChargePath = ".team.Club.TeamSettingsEditSession."
            + "TrainingResponsibilityGroup.IsUserInControl";   // "is the board letting the human click"
        const string SessionPath = "Human.Team.Club.TeamSettingsEditSession";
        const string MainTeamIdPath = "Human.Team.UniqueId";

        // Responsibility groups: the two training groups, first team and other teams.
        const uint ResponsibilityGroupIdField = 1953711945;
        /// <summary>
        /// TrainingGroups keeps only the responsibility groups whose id field equals one of these
        /// two values and drops every other group.
        /// </summary>
        const long FirstTeamTrainingGroup = 10, OtherTeamTrainingGroup = 11;
        const uint TeamIdField = 1685218662;        // DataObjects.Team
        const uint FixtureAwayTeamField = 1717663572;
        const uint FixtureDateField = 1717859429;   // the fixture's game date
        const float Quiet = 0.25f, Cap = 2.5f;          // wait for new entity surface to stop growing; never wait more than this
        /// <summary>
        /// Passed as the hold duration for every node this class holds, so held values stay
        /// reachable after the callback that created them has finished.
        /// </summary>
        const float KeepNodes = 30;                     // copies outlive the read: the binder builds each binding's Previous off-thread
        const float ChannelWrite = 0.2f;                // let a preview channel report in before the read below
        const int MostBoundInFrame = 100;               // more chains in one frame than a game can have: one request overbound again
        /// <summary>
        /// Shared counter that every reader increments to build its scope.
        /// </summary>
        static int readings;
        const int PlayersOnPitch = 11;
        const uint PersonNumberField = 1685218662;
        const uint AttributeValueField = 829967672, AttributeFallbackField = 1147566661;
        const int SquadBatch = 4;
        const uint PersonIdField = 1685218662;
        const uint RowValueField = 1383036740;
        const uint FocusAttributesField = 1751740020;
        const uint PlacePersonField = 1885696627;
        const uint RoleNameField = 909713440;
        const uint RoleChosenField = 1936487524;
        const uint HappyField = 911109460, ComplaintField = 911109461;
        public const uint RowNameField = 1903577654;
        public const uint RowIdField = 1886680684;
        public const uint PlacePositionField = 1349481321;
        public const uint SubRowsField = 876950356;
        const string AttributeName = "AttributeTypeInfo.Name";
        const string AttributeValue = "AttributeValues.PropertyValue";
        const string AttributeCategory = "AttributeTypeInfo.AttributeHighlightCategory";

        /// <summary>
        /// Returns null both for a path that failed and for one that has not answered.
        /// </summary>
        static SI.Core.TypedValue? Get(Dictionary<string, TypedValue> values, string path) => values.TryGetValue(path, out var value) ? value : null;
        /// <summary>
        /// A missing or non-numeric value becomes 0; any other number is cast to int, so a
        /// fractional part is truncated.
        /// </summary>
        static int Whole(TypedValue? value) => (int)(GameData.Number(value) ?? 0);

        /// <summary>
        /// Three chained rounds: the tab list, then each tab's group list, then three fields of
        /// every training group. The result maps a team's unique id to whether the user controls
        /// its training, whether the human can take control, and the group itself.
        /// </summary>
        static void TrainingGroups(Action<Dictionary<long, (bool userInControl, bool canTakeControl, TypedValue group)>> done) {
            var groups = new Dictionary<long, (bool, bool, TypedValue)>();
            var n = ++readings;
            ReadAll([SessionPath + ".ResponsibilityTabList"], top => {
                var tabs = GameData.AsList(Get(top, SessionPath + ".ResponsibilityTabList"));
                // With no tab list the callback still runs, with an empty dictionary.
                if (tabs == null) { done(groups); return; }
                // Keep these alive through the next round.
                var lists = new List<string>();
                for (var i = 0; i < tabs.Count; i++) {
                    // Each tab is held as R{n}.Tab{i} so the next round can address its
                    // ResponsibilityGroupList by path.
                    GameData.Hold($"{Scope}R{n}.Tab{i}", TypedValue.CreateCopyFrom(tabs[i]), KeepNodes);
                    lists.Add($"{Scope}R{n}.Tab{i}.ResponsibilityGroupList");
                }
                ReadAll(lists, found => {
                    var training = new List<(string node, TypedValue group)>();
                    foreach (var list in lists) {
                        var items = GameData.AsList(Get(found, list));
                        for (var i = 0; items != null && i < items.Count; i++) {
                            var group = TypedValue.CreateCopyFrom(items[i]);
                            // Groups are copied before their id is checked; any group other than
                            // the first-team or other-teams training group is skipped.
                            var id = ReferenceField(group, ResponsibilityGroupIdField);
                            if (id is not (FirstTeamTrainingGroup or OtherTeamTrainingGroup)) continue;
                            // Numbered by the count kept so far, so the names run G0, G1… across
                            // all tabs, without gaps left by skipped groups.
                            var node = $"{Scope}R{n}.G{training.Count}";
                            GameData.Hold(node, group, KeepNodes);
                            training.Add((node, group));
                        }
                    }
                    // Three paths for each kept group: its context team's unique id,
                    // IsUserInControl and CanHumanTakeControl.
                    ReadAll([.. training.SelectMany(t => new[] {
                        $"{t.node}.ResponsibilityGroupContextTeam.UniqueId", $"{t.node}.IsUserInControl", $"{t.node}.CanHumanTakeControl"})], values => {
                        // A group whose team id is missing or non-numeric is left out; when two
                        // groups name the same team, the later one replaces the earlier.
                        foreach (var (node, group) in training)
                            if (GameData.Number(Get(values, node + ".ResponsibilityGroupContextTeam.UniqueId")) is long id)
                                groups[id] = (GameData.IsTrue(Get(values, node + ".IsUserInControl")),
                                    GameData.IsTrue(Get(values, node + ".CanHumanTakeControl")), group);
                        done(groups);
                    });
                });
            });
        }

        public static void Teams(Action<IReadOnlyList<TeamFacts>> done) {
            var n = ++readings;
            ReadAll([TeamsPath, FirstTeamPath, HumanPath, MainTeamIdPath], _ => { });
        }

        // Team cohesion, as the match cohesion feedback reports it.
        public static void Cohesion(TeamFacts team, Action<TeamCohesion?> done) {
            // The team is held as scope.team so that its MatchCohesionFeedback can be read by
            // path.
            var scope = $"{Scope}R{++readings}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            var feedback = scope + ".team.MatchCohesionFeedback";
            // The result is null whenever the support level is missing; a missing Value100 becomes
            // 0 and a missing short string becomes empty.
            ReadAll([feedback + ".CurrentDynamicSupportLevel", feedback + ".CurrentDynamicSupportValue100",
                feedback + ".CurrentDynamicSupportStringShort"], values => done(
                    GameData.Number(Get(values, feedback + ".CurrentDynamicSupportLevel")) is long level
                        ? new TeamCohesion((int)level, Whole(Get(values, feedback + ".CurrentDynamicSupportValue100")),
                            Get(values, feedback + ".CurrentDynamicSupportStringShort")?.AsString() ?? "")
                        : null));
        }

        /// <summary>
        /// Reads Human and the first-team flag first and gives up with two nulls if either is
        /// missing; then the team's Tactic, and finally the tactic's fields together with the
        /// in-possession position of each of the eleven selection slots.
        /// </summary>
        public static void Tactic(TeamFacts team, Action<TacticFacts?, SquadFitness?> done) {
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            ReadAll([HumanPath, FirstTeamFlagPath], top => {
                if (Get(top, HumanPath) is not { } human || Get(top, FirstTeamFlagPath) is not { } isFirstTeam) {
                    done(null, null);
                    return;
                }
                GameData.Hold(scope + ".Human", human, KeepNodes);
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                // The same first-team flag value is held under two names, Boolean and
                // InPossession, before the tactic paths below are read.
                GameData.Hold(scope + ".Boolean", isFirstTeam, KeepNodes);
                GameData.Hold(scope + ".InPossession", isFirstTeam, KeepNodes);
                ReadAll([scope + ".team.Tactic"], found => {
                    if (Get(found, scope + ".team.Tactic") is not { } tactic) {
                        done(null, null);
                        return;
                    }
                    // Each player's in-possession position comes off the tactic by team selection index.
                    string t = scope + ".T";
                    GameData.Hold(t, tactic, KeepNodes);
                    var tacticFields = new List<string> { "TacticSlot1Name", "TacticSlot2Name", "TacticSlot3Name", "PrimaryTrainingTacticSlotIndex",
                        "MentalityString", "TacticalEffectiveness", "SelectedTeamFitnessLevels",
                        "LineOfEngagement", "DefensiveLine",     // the pressing line and the back line
                        // The card's instructions row.
                        "PassingDirectness", "BuildUpStrategy", "TacticWidth", "PressingTrap" }
                        .Select(f => t + "." + f).ToList();
                    // For slot i, the index i and the tactic are held under P{i}, so that
                    // P{i}.T.IPPosition is read with that selection index in place.
                    for (var i = 0; i < PlayersOnPitch; i++) {
                        GameData.Hold(scope + ".P" + i + ".TeamSelectionIndex", TypedValue.Create(i), KeepNodes);
                        GameData.Hold(scope + ".P" + i + ".T", tactic, KeepNodes);
                        tacticFields.Add(scope + ".P" + i + ".T.IPPosition");
                    }
                    // Both results are built from the same dictionary; the fitness part is null
                    // when SelectedTeamFitnessLevels never arrived.
                    ReadAll(tacticFields, values => done(
                        ToTactic(t, scope, values),
                        ToFitness(Get(values, t + ".SelectedTeamFitnessLevels"))),
                        optional: [t + ".TacticSlot2Name", t + ".TacticSlot3Name"]);  // slots 2 and 3 may have no name
                });
            });
        }
        /// <summary>
        /// Builds TacticFacts from the read values, using 0 or an empty string wherever a field is
        /// missing.
        /// </summary>
        static TacticFacts ToTactic(string t, string scope, Dictionary<string, TypedValue> values) {
            // The slot index counts from zero while the slot names count from one: index 1 picks
            // TacticSlot2Name, and an index outside 0–2 gives an empty name.
            var slot = Whole(Get(values, t + ".PrimaryTrainingTacticSlotIndex"));
            var names = new[] { 1, 2, 3 }.Select(i => Get(values, t + ".TacticSlot" + i + "Name")?.AsString()).ToList();
            // The card names the other slot beside it: slot 2 when slot 1 is primary, else slot 1.
            var other = names.ElementAtOrDefault(slot == 0 ? 1 : 0) ?? "";
            var effectiveness = Get(values, t + ".TacticalEffectiveness");
            // Each AreaFields entry supplies a label and a sub-path under TacticalEffectiveness,
            // from which Grade and Value are read.
            var areas = AreaFields.Select(f => new AreaScore(f.Area, Whole(GameData.Navigate(effectiveness, f.Field + ".Grade")),
                Whole(GameData.Navigate(effectiveness, f.Field + ".Value")))).ToList();
            int score(string field) => Whole(GameData.Navigate(effectiveness, field));
            // In-possession positions that read as 0 are dropped, so the list can hold fewer than
            // eleven entries.
            return new TacticFacts(names.ElementAtOrDefault(slot) ?? "", other, slot, Get(values, t + ".MentalityString")?.AsString() ?? "",
                TacticSketch.InstructionKeys(new[] { "PassingDirectness", "BuildUpStrategy", "TacticWidth", "PressingTrap" }
                    .Select(f => GameData.Number(Get(values, t + "." + f)) ?? 0)),
                score("OverallEffectiveness"), score("TacticalUnderstanding.OverallEffectiveness"),
                score("PlayerAbility.OverallEffectiveness"), score("PlayerBuyIn.OverallEffectiveness"), score("NextMatchInformation.OverallEffectiveness"),
                areas, GameData.Navigate(effectiveness, "TacticalUnderstanding.AdviceForTacticalAreas.Text")?.AsString() ?? "",
                [.. Enumerable.Range(0, PlayersOnPitch).Select(i => GameData.Number(Get(values, $"{scope}.P{i}.T.IPPosition")) ?? 0).Where(mask => mask != 0)],
                GameData.Number(Get(values, t + ".LineOfEngagement")) ?? 0,
                GameData.Number(Get(values, t + ".DefensiveLine")) ?? 0);
        }
        /// <summary>
        /// Null when the levels object is missing; otherwise each of the five condition counts
        /// defaults to 0.
        /// </summary>
        static SquadFitness? ToFitness(TypedValue? levels) {
            int of(string field) => Whole(GameData.Navigate(levels, field));
            return levels == null ? null : new SquadFitness(
                of("TotalGoodCondition"), of("TotalFairCondition"), of("TotalPoorCondition"),
                of("TotalVeryPoorCondition"), of("TotalInjured"));
        }
        // Every match involving the team from `from` on, with competition facts the game already knows.
        public static void Matches(TeamFacts team, System.DateOnly from, Action<IReadOnlyList<GameMatch>, System.DateOnly?> done) {
            // Reads FixtureList first, then competition facts: the full FixtureFields set for
            // upcoming fixtures, but only the competition id for past ones.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            // These four values are held under the same scope as the team before FixtureList is
            // read.
            GameData.Hold(scope + ".previousamount", TypedValue.Create(-1), KeepNodes);
            GameData.Hold(scope + ".futureamount", TypedValue.Create(0), KeepNodes);
            GameData.Hold(scope + ".fixturepadding", TypedValue.Create(false), KeepNodes);
            GameData.Hold(scope + ".yearindex", TypedValue.Create(0), KeepNodes);
            ReadAll([scope + ".team.FixtureList"], values => {
                var human = ReferenceField(team.Reference, TeamIdField);
                var fixtures = GameData.AsList(Get(values, scope + ".team.FixtureList"));
                var upcoming = new List<(System.DateOnly date, bool away, string node)>();
                var past = new List<(System.DateOnly date, string node)>();
                // Each fixture is copied and held as F{i}, keeping its index in the list even when
                // earlier fixtures were skipped.
                for (int i = 0; fixtures is not null && i < fixtures.Count; i++) {
                    var f = TypedValue.CreateCopyFrom(fixtures[i]);
                    // A fixture with no numeric date field is skipped entirely.
                    if (ReferenceField(f, FixtureDateField) is not long date) continue;
                    var day = SeasonRules.DateOfGameValue(date);
                    var node = $"{scope}.F{i}";
                    GameData.Hold(node, f, KeepNodes);
                    // A fixture dated on from counts as upcoming; only earlier fixtures count as
                    // past.
                    if (day < from) past.Add((day, node));
                    else upcoming.Add((day, ReferenceField(f, FixtureAwayTeamField) == human, node));
                }
                ReadAll([.. upcoming.SelectMany(f => FixtureFields.Select(field => f.node + "." + field)), .. past.Select(f => f.node + ".Competition.UniqueId")], read => {
                    // Past and upcoming fixtures alike go into the (date, competition id) pairs
                    // that LeagueOf and FirstLeagueMatch work from, with a missing competition id
                    // becoming 0.
                    var facts = upcoming.Select(f => (f.date, GameData.Number(Get(read, f.node + ".Competition.UniqueId")) ?? 0))
                        .Concat(past.Select(f => (f.date, GameData.Number(Get(read, f.node + ".Competition.UniqueId")) ?? 0))).ToList();
                    // With no past fixtures, All is true; a past match 20 days before from blocks
                    // the first-match lookup, while one 22 days before does not.
                    var league = SeasonRules.LeagueOf(facts);
                    // The league's first match, only while nothing was played in the last three weeks.
                    var currentFirst = past.All(f => f.date < from.AddDays(-21)) ? SeasonRules.FirstLeagueMatch(facts) : null;
                    TrainingAssistantPlugin.Logger.LogInfo($"[Training] {team.Name}: {upcoming.Count} matches to come, {past.Count} gone by, first of the league {currentFirst}");
                    // Only upcoming fixtures are returned, sorted by date.
                    done(upcoming.Select(m => ToMatch(read, m.node, m.date, league, m.away))
                        .OrderBy(m => m.Date).ToList(), currentFirst);
                });
            });
        }

        /// <summary>One upcoming fixture from its FixtureFields read under node; away is whether the human's team is the away side.</summary>
        static GameMatch ToMatch(Dictionary<string, TypedValue> read, string node, System.DateOnly date, long league, bool away) {
            long competition = GameData.Number(Get(read, node + ".Competition.UniqueId")) ?? 0;
            return new GameMatch(date, away, Text(Get(read, node + ".TeamOpponent.Name")), Text(Get(read, node + ".TeamOpponent.AbbreviatedName")),
                GameData.Number(Get(read, node + ".TeamOpponent.Club.UniqueId")) ?? 0, competition,
                Text(Get(read, node + ".Competition.ShortName")), Text(Get(read, node + ".MatchVenueShort")), competition == league);
        }

        // This week's planned sessions, one string[3] (Name, ShortDescription, Description) per day.
        public static void CurrentWeek(TeamFacts team, Action<string[][]> done) {
            // The callback gets seven days, each holding three of the four strings the game lists
            // for that day.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            ReadAll([scope + ".team.TeamTraining.CurrentWeekTraining"], values => {
                var list = GameData.AsList(Get(values, scope + ".team.TeamTraining.CurrentWeekTraining"));
                // With fewer than 28 entries, the callback receives null rather than an array.
                if (list is not { Count: >= 7 * 4 }) { done(null!); return; }
                var days = new string[7][];
                // Day d takes entries 4d+1 to 4d+3 and skips the short name; for example, day 2
                // uses entries 9, 10 and 11.
                for (var d = 0; d < 7; d++)  // list is ShortName, Name, ShortDescription, Description per day
                    days[d] = [list[d * 4 + 1].AsString(), list[d * 4 + 2].AsString(), list[d * 4 + 3].AsString()];
                done(days);
            });
        }

        // Human.TrainingCalendar.
        public static void Calendar(TeamFacts team, Action<TypedValue?> done) {
            // Null when the save has no Human; otherwise the raw TrainingCalendar value, read by
            // way of the held Human.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            ReadAll([HumanPath], top => {
                if (Get(top, HumanPath) is not { } human) { done(null); return; }
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                GameData.Hold(scope + ".Human", human, KeepNodes);
                ReadAll([scope + ".Human.TrainingCalendar"], values => done(Get(values, scope + ".Human.TrainingCalendar")));
            });
        }
        // The team's own TeamTraining.
        public static void TeamTraining(TeamFacts team, Action<TypedValue?> done) {
            // A single round: holds the team and passes the raw TeamTraining value on, null if it
            // never arrived.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            ReadAll([scope + ".team.TeamTraining"], values => done(Get(values, scope + ".team.TeamTraining")));
        }

        // Dev aid: logs the custom schedule's shape.
        public static void DumpCustomSchedule(TeamFacts team) {
            // Logs one line only; nothing is returned and no callback runs.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            ReadAll([HumanPath], top => {
                // Without a Human this returns without logging.
                if (Get(top, HumanPath) is not { } human) return;
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                GameData.Hold(scope + ".Human", human, KeepNodes);
                var custom = scope + ".Human.CustomTrainingSchedule";
                var fields = new[] { "Name", "FileName", "CanSave", "Description", "DescriptionShort", "ScheduleIndex", "TrainingScheduleName", "TrainingScheduleDropdownName" };
                // The draft itself is read next to its eight fields, so the log shows the whole
                // value followed by each field.
                ReadAll([.. fields.Select(f => custom + "." + f), custom], values => TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev draft {DevRecorder.Describe(Get(values, custom))}: "
                    + string.Join(" | ", fields.Select(f => f + "=" + DevRecorder.Describe(Get(values, custom + "." + f))))));
            });
        }
        // Renames the custom schedule draft.
        public static void NameCustomSchedule(TeamFacts team, string name, Action<bool> done) {
            // Reports false when either Human or the draft is missing, and true after the writes,
            // whose outcome is not checked.
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            ReadAll([HumanPath], top => {
                if (Get(top, HumanPath) is not { } human) { done(false); return; }
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                GameData.Hold(scope + ".Human", human, KeepNodes);
                ReadAll([scope + ".Human.CustomTrainingSchedule"], values => {
                    if (Get(values, scope + ".Human.CustomTrainingSchedule") is not { } read) { done(false); return; }
                    // The same name goes into both Name and FileName on the draft value that was
                    // read.
                    foreach (var field in new[] { "Name", "FileName" }) read.SetTypedValue("." + field, TypedValue.Create(name));
                    done(true);
                });
            });
        }
        /// <summary>
        /// Same two rounds as Calendar, but passes on the raw CustomTrainingSchedule draft.
        /// </summary>
        public static void CustomSchedule(TeamFacts team, Action<TypedValue?> done) {
            var n = ++readings;
            var scope = $"{Scope}R{n}";
            ReadAll([HumanPath], top => {
                if (Get(top, HumanPath) is not { } human) { done(null); return; }   // a save without a human manager: nothing to hold a draft for
                GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                GameData.Hold(scope + ".Human", human, KeepNodes);
                ReadAll([scope + ".Human.CustomTrainingSchedule"], values => done(Get(values, scope + ".Human.CustomTrainingSchedule")));
            });
        }
    }
}
