/*
 * Reads team and training facts from the game by watching data-binding key paths, and writes one
 * value back. ReadAll does the reading for the other methods: it binds a batch of paths per pass,
 * waits in GameData.Settle until the required values have arrived and stopped changing or a cap
 * runs out, then hands over whatever it has. ReadTeams chains two such reads. The first fetches
 * the team list and the user's character, and each team is then held under a node of its own so
 * its fields can be asked for through that node, before training-group facts are merged in.
 * NameSchedule reads the character the same way and writes the schedule name once its path
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;

namespace TrainingAssistant;

/// Reads the running game through its own bindings: the game publishes values under
/// key paths and the shared interop layer delivers them.
internal static partial class GameRead
{
    /// Every tactical area, read under its own key.
    private static readonly (TacticalArea Area, string Field)[] AreaFields =
        Enum.GetValues<TacticalArea>().Select(a => (a, a.ToString())).ToArray();

    /// <summary>
    /// Fixture fields: the opponent's names and club id, the competition's id and short name, and
    /// the venue.
    /// </summary>
    private static readonly string[] FixtureFields =
    {
        "TeamOpponent.Name", "TeamOpponent.AbbreviatedName", "TeamOpponent.Club.UniqueId",
        "Competition.UniqueId", "Competition.ShortName", "MatchVenueShort",
    };

    /// Individual training: the fields read for each player.
    private static readonly string[] IndividualFields =
    {
        "Name", "Age", "PositionCombinedString", "Condition", "Sharpness", "InjuryRiskLevel",
        "HappinessTraining.Description", "PlayerTraining.Workload", "PlayerTraining.Load",
        "PlayerTraining.LoadVisible", "PlayerTraining.TrainingRating",
        "PlayerTraining.AdditionalFocus.IndividualTrainingType.Name",
        "PlayerTraining.AdditionalFocus.CanEdit",
        "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue",
        "PlayerTraining.TrainingPosition.NewPositionSuitabilityString",
        "PlayerTraining.TrainingPosition.CanEdit",
        "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name",
        "PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue",
        "PlayerTraining.TrainingIntensityOrRest.IntensityRecommendation",
        "PlayerTraining.TrainingIntensityOrRest.CanEdit", "PlayerTraining.IsTrainingWeakerFoot",
        "PlayerTraining.Traits.TraitInDevelopmentAddOrRemove",
    };

    /// The fields every mentoring candidate has to come back with.
    private static readonly string[] MentoringRequired = { "Name", "Age" };

    /// Everything a mentoring candidate comes back with.
    private static readonly string[] MentoringFields =
    {
        "Name", "Age", "UniqueId", "Personality", "AttributeDetermination",
        "AttributeLeadership", "PerceivedPotentialAbility", "BestPositionShortString",
        "coachbestposition", "HierarchyInfluenceCategory", "HierarchyInfluenceCategoryString",
    };

    /// <summary>
    /// The three mentoring-group player slots plus the group's name.
    /// </summary>
    private static readonly string[] GroupAsks =
    {
        "MentoringGroupPlayerOne", "MentoringGroupPlayerTwo", "MentoringGroupPlayerThree", "Name",
    };

    /// Squad training fields read for each row.
    private static readonly string[] SquadFields =
    {
        "Name", "Age", "PositionCombinedString", "Condition", "Sharpness", "HappinessTraining",
        "coachbestposition", "PlayerTraining.Workload", "PlayerTraining.TrainingRating",
        "PlayerTraining.AdditionalFocus.IndividualTrainingType.Name",
        "PlayerTraining.AdditionalFocus.CanEdit",
        "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue",
        "PlayerTraining.TrainingPosition.NewPositionSuitabilityString",
        "PlayerTraining.TrainingPosition.CanEdit",
        "PlayerTraining.TrainingPosition.TargetRole",
        "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name",
        "PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue",
        "PlayerTraining.TrainingIntensityOrRest.IntensityRecommendation",
        "PlayerTraining.TrainingIntensityOrRest.CanEdit",
        "PlayerTraining.IndividualTrainingAdditionalFocusList",
        "PlayerTraining.IndividualTrainingIntensityList",
    };

    /// The attribute lists.
    private static readonly string[] AttributeLists =
    {
        "AttributesTechnical", "AttributesSetPieces", "AttributesMental",
        "AttributesPhysical", "AttributesGoalkeeping",
    };

    /// <summary>
    /// Grows by one on every ReadTeams call, so each call's held nodes get a distinct prefix.
    /// </summary>
    private static int teamReads;

    /// Watches every path, a few per frame, until the values have settled, then hands them
    /// on. Optional paths are watched too, but what they produce is not counted.
    private static void ReadAll(IReadOnlyList<string> paths,
        Action<Dictionary<string, TypedValue>> then,
        IReadOnlyCollection<string>? optional = null)
    {
        // Holds the latest value per key, because a later callback for the same key overwrites the
        // earlier one.
        var values = new Dictionary<string, TypedValue>();
        var watching = new HashSet<object>();
        // bound is the index of the next path to watch; arrived counts required keys the first
        // time each one answers.
        int bound = 0, arrived = 0;
        // With five paths of which two are optional, settling waits for three arrivals.
        int awaited = paths.Count - (optional?.Count ?? 0);

        void Expire()
        {
            // Runs once settling ends, whether or not everything arrived, so callers receive a
            // partial dictionary and must cope with absent keys; only the first six missing
            // required paths are logged.
            var missing = paths.Where(p => !values.ContainsKey(p) &&
                optional?.Contains(p) != true).ToList();
            if (missing.Count > 0)
                TrainingAssistantPlugin.Logger.LogInfo(
                    $"[Training] no value at {string.Join(", ", missing.Take(6))}");
            // The watches are released before the results are handed on.
            GameData.Unwatch(watching);
            then(values);
        }

        void Bind()
        {
            // Binds at most MostBoundInFrame paths per pass; if that were 4, ten paths would take
            // passes of 4, 4 and 2.
            int end = Math.Min(bound + MostBoundInFrame, paths.Count);
            while (bound < end)
            {
                var key = paths[bound];
                watching.Add(GameData.Watch(key, v =>
                {
                    // Only the first value for a required key is counted, so a value that changes
                    // several times still adds one to arrived.
                    if (!values.ContainsKey(key) &&
                        optional?.Contains(key) != true) arrived++;
                    values[key] = v;
                }, 3f));
                bound++;
            }
            // Settling only starts once every path is bound; until then another pass is scheduled.
            if (bound < paths.Count) GameData.After(0f, Bind);
            else GameData.Settle(() => arrived, awaited, Quiet, Cap,
                optional is null
                    ? Expire
                    // Once the required set is complete, give the optional ones their flush
                    // before closing, so the answer carries them.
                    : () => GameData.After(0f, Expire));
        }
        // Even the first pass goes through GameData.After rather than running inline.
        GameData.After(0f, Bind);
    }

    /// The teams the user's character is tied to, first team first: their names, whether
    /// each is the first team, whether its training is in the user's charge, and whether
    /// the user could take it over.
    internal static void ReadTeams(Action<IReadOnlyList<TeamFacts>> done)
    {
        // The third call uses R2, so its nodes cannot overwrite those of an earlier read still in
        // flight.
        int n = teamReads++;
        string Node(int i) => $"{Scope}R{n}.T{i}";

        ReadAll(new[] { TeamsPath, FirstTeamPath, HumanPath, MainTeamIdPath }, top =>
        {
            var list = GameData.AsList(Get(top, TeamsPath));
            List<TypedValue> references;
            // A missing or empty team list falls back to the first team alone, and to no teams if
            // that is absent too.
            if (list is null || list.Count <= 0)
            {
                var firstTeam = Get(top, FirstTeamPath);
                references = firstTeam is null
                    ? new List<TypedValue>()
                    : new List<TypedValue> { firstTeam };
            }
            else
                references = Enumerable.Range(0, list.Count)
                    .Select(i => TypedValue.CreateCopyFrom(list[i])).ToList();

            var human = Get(top, HumanPath);
            // With no team or no character to ask through, the answer is an empty list.
            if (references.Count == 0 || human is null)
            {
                done(Array.Empty<TeamFacts>());
                return;
            }

            // The nodes must be held before the second read, since every path in it goes through
            // them.
            for (int i = 0; i < references.Count; i++)
            {
                GameData.Hold(Node(i) + ".team", references[i], KeepNodes);
                GameData.Hold(Node(i) + ".Human", human, KeepNodes);
            }

            var paths = new List<string>();
            for (int i = 0; i < references.Count; i++)
            {
                // Five required fields per team, so two teams make ten paths.
                paths.Add(Node(i) + InChargePath);
                paths.Add(Node(i) + ".team.Name");
                paths.Add(Node(i) + ".team.TeamTypeStringTypeOnly");
                paths.Add(Node(i) + ".team.UniqueId");
                paths.Add(Node(i) + ".team.IsFirstTeam");
            }

            ReadAll(paths, values => TrainingGroups(groups =>
            {
                // The main team id may be absent, giving null.
                long? mainTeam = GameData.Number(Get(top, MainTeamIdPath));
                var teams = references.Select((reference, i) =>
                {
                    // A missing id becomes 0, which matches only a group key or main team id of 0.
                    long id = GameData.Number(Get(values, Node(i) + ".team.UniqueId")) ?? 0;
                    // A training-group entry overrides the InChargePath value and supplies the
                    // other two group values; ungrouped teams get false and null for those.
                    bool grouped = groups.TryGetValue(id, out var group);
                    bool isFirstTeam = GameData.IsTrue(Get(values, Node(i) + ".team.IsFirstTeam"));
                    // First team is decided by the main team id when it was read, else by
                    // IsFirstTeam. A team can be taken over only when it is neither flagged first
                    // team nor the main team; with no main id, mainTeam != id is always true, so
                    // only IsFirstTeam blocks it.
                    return new TeamFacts(
                        ScreenWeek.ReadableName(Get(values, Node(i) + ".team.Name")?.AsString()),
                        ScreenWeek.ReadableName(Get(values, Node(i) + ".team.TeamTypeStringTypeOnly")?.AsString()),
                        id,
                        mainTeam.HasValue ? id == mainTeam.Value : isFirstTeam,
                        !isFirstTeam && mainTeam != id,
                        grouped ? group.userInControl : GameData.IsTrue(Get(values, Node(i) + InChargePath)),
                        grouped && group.canTakeControl,
                        grouped ? group.group : null,
                        reference);
                }).ToList();

                foreach (var team in teams)
                    TrainingAssistantPlugin.Logger.LogInfo(
                        $"[Training] {team.Name}: first team: {team.FirstTeam}, " +
                        $"training in the user's charge: {team.HumanControlled}, " +
                        $"can take over: {team.CanTakeOver}");

                // OrderByDescending is stable, so first teams lead and the rest keep their list
                // order.
                done(teams.OrderByDescending(t => t.FirstTeam).ToList());
            }), null);
        }, null);
    }

    /// Gives the user's character's custom training schedule a new name. Reports whether
    /// the schedule answered in time for the name to be set.
    internal static void NameSchedule(TeamFacts team, string name, Action<bool> done)
    {
        // Unlike ReadTeams, one fixed node is used here, and each call holds over it again.
        string scope = Scope + ".Schedule";
        ReadAll(new[] { HumanPath }, top =>
        {
            var human = Get(top, HumanPath);
            if (human is null)
            {
                done(false);
                return;
            }

            GameData.Hold(scope + ".team", team.Reference, KeepNodes);
            GameData.Hold(scope + ".Human", human, KeepNodes);
            string path = scope + ".Human.CustomTrainingSchedule.Name";
            // Whichever fires first, the watch or the cap, sets settled, so done runs exactly
            // once.
            bool settled = false;
            GameData.Watch(path, _ =>
            {
                if (settled) return;
                settled = true;
                // The write is made from a deferred step rather than from inside the watch
                // callback.
                GameData.After(0f, () =>
                {
                    NativeBindings.Set(GameData.DataSystem, path, TypedValue.Create(name));
                    // true only means the write was issued and ChannelWrite has passed; the name
                    // is not read back.
                    GameData.After(ChannelWrite, () => done(true));
                });
            }, 2.7f);
            // If the path never answers within Cap, the call reports false and nothing is written.
            GameData.After(Cap, () =>
            {
                if (settled) return;
                settled = true;
                done(false);
            });
        }, null);
    }
}
