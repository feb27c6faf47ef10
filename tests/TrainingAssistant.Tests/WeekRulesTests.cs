/*
 * WeekRules builds a week of seven days, three session ids a day, from a request of fixtures,
 * calendar type, objective, area scores, youth flags and an optional harvest preset, and also
 * measures, edits and flags such weeks. In these tests ids under 100 name a tactical area by its
 * index in Areas, while larger ids are sessions from SessionCatalog. A fixture's number is the
 * index of its match day.
 */
using TrainingAssistant;

public class WeekRulesTests
{
    // Build Up (1) and Line of Engagement (4) are the weakest, then Pressing Trap (6).
    static readonly AreaScore[] Areas =
    [
        new(TacticalArea.PassingStyle, 60, 30), new(TacticalArea.BuildUp, 40, 20),
        new(TacticalArea.ChanceCreation, 70, 30), new(TacticalArea.InPossessionShape, 55, 20),
        new(TacticalArea.LineOfEngagement, 45, 10), new(TacticalArea.PressingIntensity, 65, 30),
        new(TacticalArea.PressingTrap, 50, 25), new(TacticalArea.OutOfPossessionShape, 75, 40),
    ];

    /// <summary>
    /// Builds a senior, non-age-group request without a preset and keeps only the days, dropping
    /// the impact.
    /// </summary>
    static int[][] Build(Objective objective, CalendarType type, params Fixture[] fixtures) =>
        WeekRules.Build(new WeekRequest(fixtures, type, objective, Areas, Youth: false, AgeGroup: false)).Days;

    /// <summary>
    /// Both Conditioning and HeavyConditioning count as heavy here; LightConditioning does not.
    /// </summary>
    static bool Heavy(int id) => id is SessionCatalog.Conditioning or SessionCatalog.HeavyConditioning;

    [Fact]
    public void A_week_with_one_match_recovers_the_day_after_prepares_the_day_before_and_trains_the_weakest_areas_on_the_free_days()
    {
        var plan = WeekRules.Build(new WeekRequest([new Fixture(5, Away: true)], CalendarType.Normal, Objective.Tactical, Areas, Youth: false, AgeGroup: false));
        var days = plan.Days;

        Assert.Equal([SessionCatalog.Travel, SessionCatalog.Rest, SessionCatalog.Match], days[5]);
        Assert.Equal(SessionCatalog.Recovery, days[6][0]);
        Assert.All(days[4], id => Assert.Equal(SessionGroup.Preparation, SessionCatalog.Get(id).Group));
        // By first score BuildUp is 40, LineOfEngagement 45 and PressingTrap 50, so the first free
        // day takes areas 1, 4 and 6 in rising order of score.
        Assert.Equal([1, 4, 6], days[0]);
        Assert.All(days.Take(4).SelectMany(d => d), id => Assert.InRange(id, 0, 7));
        Assert.Equal(WeekRules.Measure(days), plan.Impact);
    }

    [Fact]
    public void Two_matches_put_condition_first_with_no_heavy_fitness_and_recovery_after_each()
    {
        var days = Build(Objective.Physical, CalendarType.Normal, new Fixture(2, false), new Fixture(5, false));

        Assert.DoesNotContain(days.SelectMany(d => d), Heavy);
        Assert.Equal(SessionCatalog.LightConditioning, days[0][0]);
        // Recovery opens day 3, after the match on day 2, and day 6, after the match on day 5.
        Assert.Equal(SessionCatalog.Recovery, days[3][0]);
        Assert.Equal(SessionCatalog.Recovery, days[6][0]);
        // Title returns two text keys; with two matches and a physical objective the focus is
        // condition, even though Attack is passed.
        Assert.Equal(("FocusCondition", "SubjectTwoMatches"), WeekRules.Title(CalendarType.Normal, Objective.Physical, 2, WeekFocus.Attack, false));
    }

    [Fact]
    public void Fitness_is_heavy_only_far_from_the_match()
    {
        var days = Build(Objective.Physical, CalendarType.Normal, new Fixture(5, false));

        // With the match on day 5, day 0 is five days off and heavy, day 3 is two days off and
        // normal, and the eve on day 4 has neither.
        Assert.Equal(SessionCatalog.HeavyConditioning, days[0][0]);
        Assert.Equal(SessionCatalog.Conditioning, days[3][0]);
        Assert.DoesNotContain(days[4], Heavy);
    }

    [Fact]
    public void Pre_season_loads_heavy_fitness_beside_the_objective_even_with_two_matches()
    {
        var days = Build(Objective.Tactical, CalendarType.PreSeason, new Fixture(4, false), new Fixture(6, false));

        // Matches on days 4 and 6 still leave days 0 and 1 heavy, and the second slot keeps an
        // area id for the objective.
        Assert.Equal(SessionCatalog.HeavyConditioning, days[0][0]);
        Assert.Equal(SessionCatalog.HeavyConditioning, days[1][0]);
        Assert.InRange(days[0][1], 0, 7);
        Assert.Equal(("FocusBalanced", "SubjectPreSeason"), WeekRules.Title(CalendarType.PreSeason, Objective.Tactical, 2, WeekFocus.Balanced, false));
    }

    [Fact]
    public void A_final_takes_set_pieces_the_day_before_and_preparation_two_days_before()
    {
        var days = Build(Objective.Balanced, CalendarType.Final, new Fixture(5, false));

        // The eve takes sessions 106 to 108 in order, and day 3 only ids from 100 to 105.
        Assert.Equal([106, 107, 108], days[4]);
        Assert.All(days[3], id => Assert.InRange(id, 100, 105));
    }

    [Fact]
    public void A_youth_age_group_develops_with_its_own_sessions_and_only_the_two_weakest_areas()
    {
        var request = new WeekRequest([new Fixture(5, false)], CalendarType.YouthDevelopment, Objective.Tactical, Areas, Youth: true, AgeGroup: true);
        var sessions = WeekRules.Build(request).Days.SelectMany(d => d).ToList();

        Assert.All(sessions, id => Assert.True(SessionCatalog.OfferedTo(id, true)));
        Assert.Contains(SessionCatalog.IndividualDevelopment, sessions);
        // Of the areas only 1 and 4 appear, the two lowest scores, 40 and 45.
        Assert.Equal([1, 4], sessions.Where(id => id < 100).Distinct().Order());
        Assert.Equal(("TypeYouthDevelopment", null), WeekRules.Title(CalendarType.YouthDevelopment, Objective.Tactical, 1, WeekFocus.Attack, true));

        // The preset keeps youth teams on A: one day of work and no tactical session.
        var preset = WeekRules.Build(request with { Harvest = HarvestLevel.C }).Days;
        // With a match on day 5, day 0 is furthest from it and takes the work sessions, and no
        // area id is left anywhere.
        Assert.Equal([SessionCatalog.Conditioning, SessionCatalog.AttackingBalanced, SessionCatalog.DefendingBalanced], preset[0]);
        Assert.DoesNotContain(preset.SelectMany(d => d), id => id < 100);
    }

    [Fact]
    public void The_preset_at_A_works_one_day_furthest_from_the_match_and_rests_on_the_others()
    {
        var days = WeekRules.Build(new WeekRequest([new Fixture(0, false)], CalendarType.Normal, Objective.Balanced, Areas,
            Youth: false, AgeGroup: false, Harvest: HarvestLevel.A)).Days;

        // A match on day 0 leaves day 6 furthest away, and days 1 to 5 hold rest in every slot.
        Assert.Equal([SessionCatalog.Conditioning, SessionCatalog.AttackingBallWork, SessionCatalog.DefensiveBallWork], days[6]);
        Assert.All(days.Skip(1).Take(5).SelectMany(d => d), id => Assert.Equal(SessionCatalog.Rest, id));
    }

    [Fact]
    public void The_preset_at_C_adds_six_areas_on_the_eve_turning_with_the_week_and_drops_to_B_with_three_matches()
    {
        WeekRequest Request(int week, params Fixture[] fixtures) => new(fixtures, CalendarType.Normal, Objective.Balanced, Areas,
            Youth: false, AgeGroup: false, Harvest: HarvestLevel.C, WeekNumber: week);

        var days = WeekRules.Build(Request(3, new Fixture(5, false))).Days;
        // In week 3 the eve holds areas 2 to 4 and the day before holds 5 to 7; week 4 starts the
        // eve at area 0, so the six areas move with the week number.
        Assert.Equal([2, 3, 4], days[4]);
        Assert.Equal([5, 6, 7], days[3]);
        Assert.Equal([0, 1, 2], WeekRules.Build(Request(4, new Fixture(5, false))).Days[4]);

        var busy = WeekRules.Build(Request(0, new Fixture(1, false), new Fixture(3, false), new Fixture(5, false))).Days;
        // Three matches drop the preset to B, which here leaves just two area sessions in the
        // whole week.
        Assert.Equal(2, busy.SelectMany(d => d).Count(id => id < 100));
    }

    [Fact]
    public void The_week_keeps_the_group_limits_with_rest_beyond_them()
    {
        // With no fixtures the tactical count stops at the group limit, and the leftover slot on
        // day 6 is rest.
        var days = Build(Objective.Tactical, CalendarType.Normal);

        Assert.Equal(SessionCatalog.GroupLimit(SessionGroup.Tactical), WeekRules.Measure(days).TacticalSessions);
        Assert.Equal(SessionCatalog.Rest, days[6][2]);
    }

    [Fact]
    public void Hand_edits_go_over_the_built_slots_and_a_week_without_them_stays_as_built()
    {
        var built = Build(Objective.Tactical, CalendarType.Normal, new Fixture(5, false));
        // -1 marks a slot the hand edit leaves as built.
        var hand = Enumerable.Range(0, 7).Select(_ => new[] { -1, -1, -1 }).ToArray();
        hand[1][2] = SessionCatalog.TeamBonding;

        var edited = WeekRules.WithHandEdits(built, hand);

        // Null edits give back the same array instance, not a copy.
        Assert.Same(built, WeekRules.WithHandEdits(built, null));
        Assert.Equal(SessionCatalog.TeamBonding, edited[1][2]);
        Assert.Equal(built[1][..2], edited[1][..2]);
        Assert.Equal(built[2], edited[2]);
    }

    [Fact]
    public void Measure_sums_the_sessions_of_a_week_or_of_a_single_day()
    {
        int[] day = [SessionCatalog.Rest, 1, SessionCatalog.Conditioning];

        // One day of rest, area 1 and conditioning sums to this impact; two such days double every
        // field, so Measure adds day by day.
        Assert.Equal(new Impact(1, -3, -1, -1, -3, 0), WeekRules.Measure([day]));
        Assert.Equal(new Impact(2, -6, -2, -2, -6, 0), WeekRules.Measure([day, day]));
    }

    [Fact]
    public void Days_left_free_next_to_a_match_are_flagged()
    {
        int[] rest = [SessionCatalog.Rest, SessionCatalog.Rest, SessionCatalog.Rest];
        int[] travel = [SessionCatalog.Travel, SessionCatalog.Rest, SessionCatalog.Rest];
        int[] match = [SessionCatalog.Rest, SessionCatalog.Rest, SessionCatalog.Match];
        int[] work = [1, 2, 3];

        // A day is flagged when it holds no work and a neighbour is a match day: day 1 travels
        // before day 2's match, and days 4 and 6 rest around day 5's. Day 3 works, and day 0 has
        // no match beside it.
        Assert.Equal([false, true, false, false, true, false, true],
            WeekRules.DaysOffTheMatch([rest, travel, match, work, rest, match, rest]));
    }
}
