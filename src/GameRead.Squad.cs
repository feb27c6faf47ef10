/*
 * Reads the human manager's squad out of the running game as chains of asynchronous reads. Each
 * step holds live game values under string names built from a scope, asks GameData to read fields
 * below those names, and goes on inside the callback with the results. Squad members and
 * training menus are read in small batches. Each batch is started from the previous
 * batch's callback, so results are collected in squad order and `done` is called only at the end.
 * Values must be held before any read that names a path below them, such as `scope.S3.person`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using SI.Core;
using SI.GP.Data;

namespace TrainingAssistant
{
    /// <summary>Reads the live game: which players are training, on what pitch places, and with whom.</summary>
    internal static partial class GameRead
    {
        /// <summary>A team's squad and the places of its tactic, read under a scope of its own.</summary>
        internal static void Squad(TeamFacts team, Action<SquadFacts?> done) => ReadSquad($"{Scope}R{++readings}", team, done);

        /// <summary>The training menus of the given persons of a team, in their order, read under a scope of its own.</summary>
        internal static void TrainingMenus(TeamFacts team, IReadOnlyList<SI.Core.TypedValue> persons, Action<IReadOnlyList<TrainingMenu>> done) =>
            ReadTrainingMenus($"{Scope}R{++readings}", team, persons, done);

        /// <summary>The person-relative fields a training menu is built from.</summary>
        private static readonly string[] TrainingFields =
        {
            "PlayerTraining", "PlayerTraining.AdditionalFocus", "PlayerTraining.IndividualTrainingAdditionalFocusList",
            "PlayerTraining.TrainingPosition", "PlayerTraining.IndividualTrainingPositionList", "PlayerTraining.OOPTraining",
            "PlayerTraining.OOPTraining.PossibleIndividualOOPTrainingRoles", "PlayerTraining.IndividualTrainingIntensityList",
        };

        /// <summary>
        /// Everyone who may join a mentoring group, from the given teams or, without them, from every team read anew.
        /// </summary>
        internal static void MentoringCandidates(Action<MentoringInput> done, IReadOnlyList<TeamFacts>? teams, bool withMemory)
        {
            if (teams != null) MentoringFromTeams(teams, withMemory, done);
            else ReadTeams(read => MentoringFromTeams(read, withMemory, done));
        }

        /// <summary>One team's players for mentoring, with its groups when asked, read under a scope of its own.</summary>
        private static void Mentoring(TeamFacts team, bool youth, bool withGroups, Action<MentoringFacts> done)
        {
            var scope = $"{Scope}R{++readings}";
            ReadAll(new[] { HumanPath }, top => MentoringWithTop(scope, team, youth, withGroups, done, top), null);
        }

        /// <summary>Every mentoring field but the required ones may stay unanswered.</summary>
        private static bool OptionalPath(string path) => !MentoringRequired.Any(f => path.EndsWith(".person." + f));

        private static Dictionary<long, PersonValues> PersonMemory(IReadOnlyCollection<long> people) => PersonalityMemory.ReadFromGame(people);

        /// <summary>Ready once the memory read has finished, whether it succeeded or failed.</summary>
        private static bool MentoringInputReady(Task<Dictionary<long, PersonValues>> memory) => memory.IsCompleted;

        /// <summary>
        /// Turns each team's players into candidates, with the memory read for the distinct people.
        /// </summary>
        private static void FinishMentoringInput(Action<MentoringInput> done, TeamFacts first, List<MentoringFacts> read,
            HashSet<long>? eligible, List<long> people, Task<Dictionary<long, PersonValues>> task)
        {
            // A faulted or cancelled task leaves `memory` null. Candidates are still
            // built, and the log reports "no" players.
            var memory = task.IsCompletedSuccessfully ? task.Result : null;
            string version = PersonalityMemory.VersionName();
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] mentoring memory: version {version ?? "unknown"}, {memory?.Count.ToString() ?? "no"} of {people.Count} players; "
                + (eligible != null ? $"{eligible!.Count} may join the first team's groups" : "no group to ask who may join"));
            // A person can sit in several groups. GroupBy keeps one candidate per
            // person, and OrderBy puts entries with an empty Team string first.
            // Because OrderBy is stable, the earliest group wins among equal keys.
            // Example: a person listed in group A with Team "U21" and in group B with
            // Team "" keeps the B entry.
            List<MentoringCandidate> candidates = read.SelectMany(t => t.Players.Select(p => ToCandidate(p, memory, t.Team, eligible?.Contains(PersonNumber(p.Reference)) ?? false)))
                .GroupBy(c => c.Person)
                .Select(g => g.OrderBy(c => c.Team.Length > 0 ? 1 : 0).First()).ToList();
            done(new MentoringInput(candidates, read, memory, version));
        }

        /// <summary>
        /// Everything the assistant needs about the first team's squad and formation: players, the ratings staff
        /// gave them, their attributes and the places of the current tactic.
        /// <paramref name="done"/> gets null when there is no active first-team training session.
        /// </summary>
        internal static void ReadSquad(string scope, TeamFacts team, Action<SquadFacts?> done)
        {
            // First reads the human manager and the first-team flag together. Both must be found,
            // or `done` gets null.
            ReadAll(
                new[] { HumanPath, FirstTeamFlagPath },
                top =>
                {
                    var human = Get(top, HumanPath);
                    var flag = Get(top, FirstTeamFlagPath);
                    if (human == null || flag == null) { done(null); return; }
                    // Holding these values lets later paths such as `scope.team.Tactic` resolve
                    // below the scope. The flag is held under both the Boolean and the
                    // InPossession names.
                    GameData.Hold(scope + ".Human", human, KeepNodes);
                    GameData.Hold(scope + ".team", team.Reference, KeepNodes);
                    GameData.Hold($"{scope}.{nameof(Boolean)}", flag, KeepNodes);
                    GameData.Hold($"{scope}.{nameof(LiveMatchController.InPossession)}", flag, KeepNodes);
                    string players = scope + ".team.PlayersAvailableForTraining";
                    string coach = scope + ".team.AssistantManagerOrBestCoach";
                    string tacticPath = scope + ".team.Tactic";
                    ReadAll(new[] { players, coach, tacticPath }, found =>
                    {
                        var list = GameData.AsList(Get(found, players));
                        // A missing player list ends with null before the tactic is read.
                        if (list == null) { done(null); return; }
                        TacticPlaces(scope, Get(found, tacticPath), places =>
                        {
                            // Players are read four per pass, and each pass makes three chained
                            // reads: squad fields, attribute lists, and the attribute items.
                            var read = new List<PlayerFacts>();
                            Action next = null!;
                            next = () =>
                            {
                                // `from` is `read.Count`, so each pass must add exactly one
                                // PlayerFacts per index for the next pass to start at the right
                                // player. Example: 10 players are read as 0–3, 4–7, 8–9, and then
                                // SquadFacts is returned.
                                int from = read.Count;
                                if (from >= list.Count) { done(new SquadFacts(read, places)); return; }
                                var indexes = Enumerable.Range(from, Math.Min(SquadBatch, list.Count - from)).ToList();
                                var paths = new List<string>();
                                foreach (int i in indexes)
                                {
                                    string s = $"{scope}.S{i}";
                                    // The list item is copied and held under both the player and
                                    // the person names of this slot.
                                    var item = TypedValue.CreateCopyFrom(list[i]);
                                    GameData.Hold(s + ".team", team.Reference, KeepNodes);
                                    GameData.Hold(s + ".player", item, KeepNodes);
                                    GameData.Hold(s + ".person", item, KeepNodes);
                                    // The coach value is the same for every player. When it is
                                    // absent, no judge is held for the slot.
                                    var judge = Get(found, coach);
                                    if (judge != null) GameData.Hold(s + ".judge", judge, KeepNodes);
                                    paths.AddRange(SquadFields.Select(f => s + ".person." + f));
                                }
                                ReadAll(paths, values =>
                                {
                                    foreach (int i in indexes)
                                    {
                                        var role = Get(values, $"{scope}.S{i}.person.PlayerTraining.TrainingPosition.TargetRole");
                                        // Only players whose target role was found get a rolemask
                                        // held for later paths.
                                        if (role != null) GameData.Hold($"{scope}.S{i}.rolemask", role, KeepNodes);
                                    }
                                    var attributePaths = indexes.SelectMany(i => AttributeLists.Select(l => $"{scope}.S{i}.person.{l}")).ToList();
                                    ReadAll(attributePaths, lists =>
                                    {
                                        var attributes = new List<string>();
                                        foreach (int i in indexes)
                                        {
                                            string s = $"{scope}.S{i}";
                                            foreach (var l in AttributeLists)
                                            {
                                                var items = GameData.AsList(Get(lists, s + ".person." + l));
                                                // A list that was not found adds no attribute paths.
                                                for (int a = 0; items != null && a < items.Count; a++)
                                                {
                                                    // Each attribute item is held under its list name
                                                    // plus its index, so the three fields read below
                                                    // resolve per item.
                                                    string copy = $"{s}.{l}{a}";
                                                    GameData.Hold(copy, TypedValue.CreateCopyFrom(items[a]), KeepNodes);
                                                    attributes.Add(copy + ".AttributeTypeInfo.Name");
                                                    attributes.Add(copy + ".AttributeValues.PropertyValue");
                                                    attributes.Add(copy + ".AttributeTypeInfo.AttributeHighlightCategory");
                                                }
                                            }
                                        }
                                        ReadAll(attributes, attributeValues =>
                                        {
                                            foreach (int i in indexes)
                                                read.Add(ToPlayer($"{scope}.S{i}", TypedValue.CreateCopyFrom(list[i]), values, lists, attributeValues));
                                            // A zero-delay GameData.After starts the next pass
                                            // from a scheduled callback rather than from inside
                                            // this one.
                                            GameData.After(0f, next);
                                        }, null);
                                    }, null);
                                }, null);
                            };
                            next();
                        });
                    }, null);
                },
                null);
        }

        /// <summary>
        /// Every occupied place of the current tactic: who stands there, the position out of and in possession,
        /// and the role chosen for each phase.
        /// </summary>
        internal static void TacticPlaces(string scope, SI.Core.TypedValue? tactic, Action<IReadOnlyList<TacticPlace>> done)
        {
            // A null tactic gives an empty list without holding or reading anything.
            if (tactic == null) { done(Array.Empty<TacticPlace>()); return; }
            GameData.Hold(scope + ".Tactic", tactic, KeepNodes);
            // Names each slot by phase: "I" for in possession and "O" for out of possession.
            string Slot(bool inPossession, int i) => $"{scope}.Slot{(inPossession ? "I" : "O")}{i}";
            ReadAll(SlotNodes.Paths(PlayersOnPitch, tactic, scope), values =>
            {
                var places = new List<TacticPlace>();
                for (int i = 0; i < PlayersOnPitch; i++)
                {
                    // The person and the first position come from the in-possession slot. The
                    // second position and role come from the out-of-possession slot.
                    var positionIn = Get(values, Slot(true, i) + ".T.PositionFromTeamSelectionIndex");
                    var person = ReferenceField(FieldById(positionIn, PlacePersonField), PersonIdField);
                    if (!person.HasValue) continue; // nobody stands there
                    var positionOut = Get(values, Slot(false, i) + ".T.PositionFromTeamSelectionIndex");
                    // A missing position number becomes 0 rather than dropping the place.
                    places.Add(new TacticPlace(person.Value,
                        GameData.Number(FieldById(positionIn, PlacePositionField)).GetValueOrDefault(),
                        ChosenRole(Get(values, Slot(true, i) + ".T.AvailableRolesDropdown")),
                        ChosenRole(Get(values, Slot(false, i) + ".T.AvailableRolesDropdown")),
                        GameData.Number(FieldById(positionOut, PlacePositionField)).GetValueOrDefault()));
                }
                // Places keep slot order. Skipped slots leave no entry, so list indexes need not
                // match slot numbers.
                done(places);
            }, null);
        }
        /// <summary>
        /// Carries the state shared between passes of ReadTrainingMenus, so each pass only needs
        /// its starting index.
        /// </summary>
        private sealed class TrainingMenuPasses
        {
            public string scope;
            public TeamFacts team;
            public Action<IReadOnlyList<TrainingMenu>> done;
            public List<TrainingMenu> menus;
            public string[] fields;
            public SI.Core.TypedValue? judge;
            public IReadOnlyList<SI.Core.TypedValue> persons;

            /// <summary>Reads the next four squad members' training menus, then goes on with the following ones.</summary>
            internal void Next(int from)
            {
                // An empty squad calls `done` with an empty list on the first call.
                if (from >= persons.Count)
                {
                    done(menus);
                    return;
                }
                // Each pass takes at most four people. Example: 6 people are read as 0–3 and then
                // 4–5.
                var indexes = Enumerable.Range(from, Math.Min(SquadBatch, persons.Count - from)).ToList();
                foreach (int i in indexes)
                {
                    GameData.Hold($"{scope}.S{i}" + ".team", team.Reference, KeepNodes);
                    GameData.Hold($"{scope}.S{i}" + ".person", persons[i], KeepNodes);
                    if (judge != null) GameData.Hold($"{scope}.S{i}" + ".judge", judge, KeepNodes);
                }
                // Makes one read for every listed field of every person in the pass. Field looks
                // up a single result by its path.
                ReadAll(indexes.SelectMany(i => fields.Select(f => $"{scope}.S{i}.person.{f}")).ToList(), values =>
                {
                    SI.Core.TypedValue? Field(string field, int i) => Get(values, $"{scope}.S{i}.person.{field}");
                    foreach (int i in indexes)
                        menus.Add(new TrainingMenu(
                            Field("PlayerTraining", i), Field("PlayerTraining.AdditionalFocus", i),
                            Field("PlayerTraining.IndividualTrainingAdditionalFocusList", i), Field("PlayerTraining.TrainingPosition", i),
                            Field("PlayerTraining.IndividualTrainingPositionList", i), Field("PlayerTraining.OOPTraining", i),
                            Field("PlayerTraining.OOPTraining.PossibleIndividualOOPTrainingRoles", i),
                            Field("PlayerTraining.IndividualTrainingIntensityList", i)));
                    // Moves on by four after a zero-delay callback. Once `from` passes the end,
                    // the next call returns the menus, so they stay in squad order.
                    GameData.After(0f, () => Next(from + SquadBatch));
                }, null);
            }
        }
        /// <param name="done">Called with the training menus of every squad member, in squad order.</param>
        internal static void ReadTrainingMenus(string scope, TeamFacts team, IReadOnlyList<SI.Core.TypedValue> persons, Action<IReadOnlyList<TrainingMenu>> done)
        {
            // `judge` is left unset here and filled once the coach has been read.
            var training = new TrainingMenuPasses
            {
                scope = scope,
                team = team,
                done = done,
                menus = new List<TrainingMenu>(),
                fields = TrainingFields,
                persons = persons,
            };
            // The coach is read first so every pass can hold it as judge. A null result only means
            // no judge is held. The team is held first, for the coach's path to start from it.
            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            ReadAll(new[] { scope + ".team.AssistantManagerOrBestCoach" }, found =>
            {
                training.judge = Get(found, scope + ".team.AssistantManagerOrBestCoach");
                training.Next(0);
            }, null);
        }
    }
}
