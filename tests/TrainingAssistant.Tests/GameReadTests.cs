/*
 * Checks the plug-in's reads of teams, tactic, matches, squad and mentoring candidates against
 * data trees built with DataTree. Each test calls Fresh to start from an empty tree, then lays out
 * records either under the "Human" root or inside a team reference wrapped in TeamFacts. It starts
 * one GameRead call through Run, which ticks frames until the callback answers, and checks the
 * facts that come back.
 */
using SI.Core;
using TrainingAssistant;
using UnityEngine;
using static DataTree;

public class GameReadTests
{
    /// <summary>
    /// Ids for the id pairs of game references. TeamNumber is the same id that DataTree's
    /// one-number Ref uses, so a fixture whose away pair holds 1 names the team built with Ref(1,
    /// ...).
    /// </summary>
    const uint TeamNumber = 1685218662, GroupKind = 1953711945, FixtureDate = 1717859429, FixtureAway = 1717663572;

    /// <summary>
    /// A responsibility group whose kind sits in its id pair and which points at a team. Its two
    /// flags are what the first test expects back as that team's HumanControlled and CanTakeOver.
    /// </summary>
    static TypedValue Group(int kind, TypedValue team, bool inControl, bool canTake) =>
        Ref(new[] { (GroupKind, kind) }, ("ResponsibilityGroupContextTeam", team),
            ("IsUserInControl", inControl), ("CanHumanTakeControl", canTake));

    [Fact]
    public void TeamsComeFirstTeamFirstWithTheTrainingChargeOfTheirGroups()
    {
        var tree = Fresh();
        // The club's edit session ends in an empty group list in its first tab, and the groups are
        // set into that list further down, once the root is in place.
        var club = Obj(("TeamSettingsEditSession", Obj(
            ("TrainingResponsibilityGroup", Obj(("IsUserInControl", false))),
            ("ResponsibilityTabList", List(Obj(("ResponsibilityGroupList", List())))))));
        // Both teams share the one club record, so the groups are reached through either team.
        var youth = Ref(2, ("Name", "Under 19s"), ("TeamTypeStringTypeOnly", "U19"), ("UniqueId", 2),
            ("IsFirstTeam", false), ("Club", club));
        var first = Ref(1, ("Name", "First XI"), ("TeamTypeStringTypeOnly", "Senior"), ("UniqueId", 1),
            ("IsFirstTeam", true), ("Club", club));
        // The tabs hold the two training groups, and a group of another kind that is left out.
        var groups = List(Group(10, first, true, false), Group(11, youth, false, true), Group(12, youth, true, true));
        // TrainingTeams lists the youth side before the first team, yet the read returns the first
        // team first.
        tree.SetRoot("Human", Obj(("Club", Obj(("TrainingTeams", List(youth, first)))), ("Team", first)));
        // The path puts the three groups into the group list of the first tab that the club was
        // built with.
        club.SetTypedValue(".TeamSettingsEditSession.ResponsibilityTabList.0.ResponsibilityGroupList", groups);

        var teams = Run<IReadOnlyList<TeamFacts>>(GameRead.ReadTeams);

        // Group 10 (first team, in control, cannot take) and group 11 (youth, not in control, can
        // take) decide the flags, while group 12's flags, both true, do not reach the youth team.
        Assert.Equal(new[] { "First XI", "Under 19s" }, teams.Select(t => t.Name));
        Assert.True(teams[0].FirstTeam);
        Assert.True(teams[0].HumanControlled);
        Assert.False(teams[0].CanTakeOver);
        Assert.False(teams[1].HumanControlled);
        Assert.True(teams[1].CanTakeOver);
        Assert.Equal("U19", teams[1].ShortName);
    }

    /// <summary>
    /// A tactic record with fixed effectiveness, fitness and slider fields, to which callers add
    /// slot names and the primary slot index. Only BuildUp and PressingTrap carry a grade and a
    /// value.
    /// </summary>
    static TypedValue Tactic(params (string, object)[] names) => Obj(names.Concat(new (string, object)[]
    {
        ("MentalityString", "Positive"),
        ("TacticalEffectiveness", Obj(("OverallEffectiveness", 70),
            ("TacticalUnderstanding", Obj(("OverallEffectiveness", 60), ("AdviceForTacticalAreas", Obj(("Text", "Work on the press"))))),
            ("BuildUp", Obj(("Grade", 4), ("Value", 20))), ("PressingTrap", Obj(("Grade", 2), ("Value", 9))))),
        ("SelectedTeamFitnessLevels", Obj(("TotalGoodCondition", 15), ("TotalInjured", 2))),
        ("LineOfEngagement", 2), ("DefensiveLine", 3), ("PassingDirectness", 1), ("BuildUpStrategy", 2),
        ("TacticWidth", 3), ("PressingTrap", 1), ("IPPosition", 0),
    }).ToArray());

    /// <summary>
    /// Fixed first-team facts around a given reference, under which each test builds the data the
    /// read walks.
    /// </summary>
    static TeamFacts Team(TypedValue reference) => new("First XI", "Senior", 1, true, false, true, false, null, reference);

    [Fact]
    public void TacticComesWithItsAreasAndItsPrimarySlot()
    {
        var tree = Fresh();
        tree.SetRoot("Human", Obj(("Team", Obj(("IsFirstTeam", true)))));
        // Primary slot index 1 picks the second slot, so the name read is Counter and the other
        // slot is Gegenpress; Park, the third, is neither.
        var team = Team(Ref(1, ("Tactic", Tactic(("TacticSlot1Name", "Gegenpress"), ("TacticSlot2Name", "Counter"),
            ("TacticSlot3Name", "Park"), ("PrimaryTrainingTacticSlotIndex", 1)))));

        var (tactic, fitness) = Run<(TacticFacts?, SquadFitness?)>(done => GameRead.Tactic(team, (t, f) => done((t, f))));

        Assert.Equal("Counter", tactic!.Name);
        Assert.Equal("Gegenpress", tactic.OtherSlotName);
        Assert.Equal(70, tactic.Overall);
        Assert.Equal(60, tactic.Understanding);
        Assert.Equal("Work on the press", tactic.Advice);
        // Areas come one per TacticalArea in enum order, with absent ones included, so
        // PassingStyle, not laid out, reads as (0, 0).
        Assert.Equal(Enum.GetValues<TacticalArea>(), tactic.Areas.Select(a => a.Area));
        Assert.Equal((4, 20), tactic.Areas.Where(a => a.Area == TacticalArea.BuildUp).Select(a => (a.Overall, a.Training)).Single());
        Assert.Equal((0, 0), tactic.Areas.Where(a => a.Area == TacticalArea.PassingStyle).Select(a => (a.Overall, a.Training)).Single());
        Assert.Equal(15, fitness!.Good);
        Assert.Equal(2, fitness.Injured);
    }

    [Fact]
    public void ReadAllSettlesOnceTheRequiredPathsAnswerWhileAnOptionalOneNeverDoes()
    {
        var tree = Fresh();
        tree.SetRoot("Human", Obj(("Team", Obj(("IsFirstTeam", true)))));
        // Slots 2 and 3 have no name: the read asks for them, but need not wait for them.
        var team = Team(Ref(1, ("Tactic", Tactic(("TacticSlot1Name", "Gegenpress"), ("PrimaryTrainingTacticSlotIndex", 0)))));
        int answers = 0;
        // Simulated time at the start, so the time the answer took can be measured against the
        // frames Run ticks.
        float start = Time.unscaledTime;

        var tactic = Run<TacticFacts?>(done => GameRead.Tactic(team, (t, _) => { answers++; done(t); }));
        float took = Time.unscaledTime - start;
        // Three hundred more frames after the answer give a late second callback the chance to
        // raise answers above one.
        Frames(300);

        Assert.Equal("Gegenpress", tactic!.Name);
        Assert.Equal(1, answers);
        // Under a quarter second shows the read answered without waiting on the unnamed slots.
        Assert.True(took < 0.25f, $"waited {took} s for paths that are optional");
    }

    /// <summary>
    /// The date pair packs the year shifted left 17 and the day of year shifted left 8: 12 August
    /// 2026 is day 224, so (2026 &lt;&lt; 17) | (224 &lt;&lt; 8) = 265,609,216. The away pair holds
    /// the number of the away team, and every opponent's club has id 300.
    /// </summary>
    static TypedValue Fixture(DateOnly date, int awayTeam, int competition, string shortName, string opponent, string venue) =>
        Ref(new[] { (FixtureDate, (date.Year << 17) | (date.DayOfYear << 8)), (FixtureAway, awayTeam) },
            ("TeamOpponent", Obj(("Name", opponent), ("AbbreviatedName", opponent[..3].ToUpperInvariant()), ("Club", Obj(("UniqueId", 300))))),
            ("Competition", Obj(("UniqueId", competition), ("ShortName", shortName))), ("MatchVenueShort", venue));

    [Fact]
    public void MatchesToComeKnowWhereTheyArePlayedAndWhichAreTheLeague()
    {
        Fresh();
        var from = new DateOnly(2026, 8, 10);
        // The fixtures are out of date order, and one falls before the from date: that 1 July
        // match is left out of the list but comes back as the first date, while the rest come
        // sorted.
        var team = Team(Ref(1, ("FixtureList", List(
            Fixture(new DateOnly(2026, 7, 1), 300, 9, "LGE", "Rovers", "H"),
            Fixture(new DateOnly(2026, 8, 22), 300, 9, "LGE", "United", "H"),
            Fixture(new DateOnly(2026, 8, 12), 1, 4, "CUP", "Athletic", "A"),
            Fixture(new DateOnly(2026, 8, 15), 1, 9, "LGE", "Rovers", "A")))));

        var (matches, first) = Run<(IReadOnlyList<GameMatch>, DateOnly?)>(done => GameRead.Matches(team, from, (m, f) => done((m, f))));

        Assert.Equal(new[] { new DateOnly(2026, 8, 12), new DateOnly(2026, 8, 15), new DateOnly(2026, 8, 22) }, matches.Select(m => m.Date));
        // Away is true where the away pair holds 1, the team's own number, and false where it
        // holds 300.
        Assert.Equal(new[] { true, true, false }, matches.Select(m => m.Away));
        // Competition 9 reads as the league and the cup, competition 4, does not.
        Assert.Equal(new[] { false, true, true }, matches.Select(m => m.League));
        Assert.Equal(("Athletic", "ATH", 300L, 4L, "CUP", "A"),
            (matches[0].Opponent, matches[0].ShortName, matches[0].ClubId, matches[0].CompetitionId, matches[0].CompetitionShort, matches[0].Venue));
        Assert.Equal(new DateOnly(2026, 7, 1), first);
    }

    /// <summary>
    /// An attribute whose name sits under AttributeTypeInfo and whose value sits under
    /// AttributeValues.PropertyValue.
    /// </summary>
    static TypedValue Attribute(string name, int value) =>
        Obj(("AttributeTypeInfo", Obj(("Name", name), ("AttributeHighlightCategory", 1))), ("AttributeValues", Obj(("PropertyValue", value))));

    [Fact]
    public void SquadReadsEveryPlayerWithHisAttributesOncePerName()
    {
        var tree = Fresh();
        tree.SetRoot("Human", Obj(("Team", Obj(("IsFirstTeam", true)))));
        // Each player holds Passing twice, at 10 + i in the technical list and at 1 in the mental
        // list. One Passing per player comes back, with the technical value, so player 5 shows
        // Passing 15 beside Vision 12.
        var players = Enumerable.Range(1, 5).Select(i => Ref(100 + i, ("Name", $"Player {i}"), ("Age", 20 + i), ("Condition", 90),
            ("AttributesTechnical", List(Attribute("Passing", 10 + i))),
            ("AttributesMental", List(Attribute("Passing", 1), Attribute("Vision", 12))))).ToArray();
        var team = Team(Ref(1, ("PlayersAvailableForTraining", List(players)), ("AssistantManagerOrBestCoach", Ref(900))));

        var squad = Run<SquadFacts?>(done => GameRead.Squad(team, done));

        // Person numbers come from each reference's number, 101 to 105 in list order.
        Assert.Equal(Enumerable.Range(101, 5).Select(i => (long)i), squad!.Players.Select(p => p.Person));
        Assert.Equal("Player 5", squad.Players[4].Name);
        Assert.Equal(25, squad.Players[4].Age);
        Assert.Equal(new[] { ("Passing", 15), ("Vision", 12) }, squad.Players[4].Attributes.Select(a => (a.Name, a.Value)));
        // No places were laid out, so Places comes back empty.
        Assert.Empty(squad.Places);
    }

    /// <summary>
    /// Every person built here has determination 15 and the same position and hierarchy strings.
    /// </summary>
    static TypedValue Person(int number, string name, int age) =>
        Ref(number, ("Name", name), ("Age", age), ("UniqueId", number), ("AttributeDetermination", 15), ("PerceivedPotentialAbility", 150),
            ("BestPositionShortString", "D (C)"), ("HierarchyInfluenceCategoryString", "Team Leader"));

    [Fact]
    public void MentoringCandidatesWithoutMemoryMarkTheYouthWhoMayNotJoin()
    {
        var tree = Fresh();
        tree.SetRoot("Human", Obj());
        var (mentor, mentee) = (Person(11, "Mentor", 31), Person(12, "Mentee", 19));
        var (joins, stays) = (Person(21, "Joins", 17), Person(22, "Stays", 16));
        // The first team holds Mentor and Mentee and one mentoring group, whose
        // PlayersAvailableForMentoring lists Joins from the youth side.
        var first = Team(Ref(1, ("PlayersAvailableForTraining", List(mentor, mentee)),
            ("MentoringGroups", List(Ref(new[] { (1835493732u, 1) }, ("Name", "Group A"),
                ("MentoringGroupPlayerOne", mentor), ("MentoringGroupPlayerTwo", mentee),
                ("Players", List(mentor, mentee)), ("PlayersAvailableForMentoring", List(joins)))))));
        // The youth side holds Joins and Stays, and only Joins is available to the group. So Joins
        // reads as not youth and Stays as youth, both with team U19, while first-team players
        // carry an empty team.
        var youth = new TeamFacts("Under 19s", "U19", 2, false, true, false, false, null,
            Ref(2, ("PlayersAvailableForTraining", List(joins, stays))));

        var input = Run<MentoringInput>(done => GameRead.MentoringCandidates(done, new[] { youth, first }, false));

        var byName = input.Candidates.ToDictionary(c => c.Name);
        Assert.Equal(new[] { "Joins", "Mentee", "Mentor", "Stays" }, byName.Keys.Order());
        Assert.Equal((false, ""), (byName["Mentor"].Youth, byName["Mentor"].Team));
        Assert.Equal((false, "U19"), (byName["Joins"].Youth, byName["Joins"].Team));
        Assert.Equal((true, "U19"), (byName["Stays"].Youth, byName["Stays"].Team));
        Assert.Equal(15, byName["Stays"].Determination);
        Assert.Equal(new[] { "Mentor", "Mentee" }, input.Teams[0].Groups.Single().PlayerNames);
        // Memory stays null in this read.
        Assert.Null(input.Memory);
    }
}
