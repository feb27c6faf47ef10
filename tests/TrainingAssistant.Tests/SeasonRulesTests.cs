/*
 * Checks SeasonRules: the Mondays from the current week to the week of the last league match, and
 * the calendar type each week gets from its date, its match count and a youth flag. It also covers
 * the suggested objective, a week-by-week projection of area scores and understanding, the attack
 * or defence focus, packed game dates and the number of bonding sessions.
 */
using TrainingAssistant;

public class SeasonRulesTests
{
    static readonly DateOnly Opener = new(2026, 8, 12);      // a Wednesday
    static readonly DateOnly LastLeague = new(2027, 5, 22);  // a Saturday
    static readonly SeasonFacts Facts = new(Opener, LastLeague);

    /// <summary>
    /// Training is half the overall, rounded down, so Passing Style at 50 starts with 25.
    /// </summary>
    static AreaScore Area(TacticalArea area, int overall) => new(area, overall, overall / 2);

    [Fact]
    public void A_season_runs_from_this_Monday_to_the_end_and_each_week_gets_its_calendar_type()
    {
        // Wednesday 15 July rounds back to Monday 13 July, and the last entry is the Monday of the
        // week holding Saturday 22 May.
        var weeks = SeasonRules.Weeks(new DateOnly(2026, 7, 15), LastLeague);

        Assert.Equal(new DateOnly(2026, 7, 13), weeks[0]);
        Assert.Equal(new DateOnly(2027, 5, 17), weeks[^1]);
        Assert.All(weeks, w => Assert.Equal(DayOfWeek.Monday, w.DayOfWeek));

        var types = weeks.ToDictionary(w => w, w => SeasonRules.AutoType(w, 1, false, Facts));
        // The asserted edges put seven weeks, 10 August to 21 September, under SeasonStart and the
        // last four, 26 April to 17 May, under SeasonEnd.
        Assert.Equal(CalendarType.PreSeason, types[new DateOnly(2026, 8, 3)]);
        Assert.Equal(CalendarType.SeasonStart, types[new DateOnly(2026, 8, 10)]);
        Assert.Equal(CalendarType.SeasonStart, types[new DateOnly(2026, 9, 21)]);
        Assert.Equal(CalendarType.Normal, types[new DateOnly(2026, 9, 28)]);
        Assert.Equal(CalendarType.Normal, types[new DateOnly(2027, 4, 19)]);
        Assert.Equal(CalendarType.SeasonEnd, types[new DateOnly(2027, 4, 26)]);
        Assert.Equal(CalendarType.SeasonEnd, types[new DateOnly(2027, 5, 17)]);

        // Three matches make a congested week, youth comes before that, and pre-season before all.
        var november = new DateOnly(2026, 11, 2);
        Assert.Equal(CalendarType.Congestion, SeasonRules.AutoType(november, 3, false, Facts));
        Assert.Equal(CalendarType.YouthDevelopment, SeasonRules.AutoType(november, 3, true, Facts));
        Assert.Equal(CalendarType.PreSeason, SeasonRules.AutoType(new DateOnly(2026, 7, 27), 3, true, Facts));
        // With neither date known, a one-match week is Normal.
        Assert.Equal(CalendarType.Normal, SeasonRules.AutoType(november, 1, false, new SeasonFacts(null, null)));
    }

    [Fact]
    public void Without_an_end_the_plan_runs_twelve_weeks_and_an_end_already_past_gives_this_week()
    {
        var today = new DateOnly(2026, 10, 8);
        // With no end the list holds twelve Mondays.
        Assert.Equal(12, SeasonRules.Weeks(today, null).Count);
        // An end before today still yields the current week's Monday, 5 October.
        Assert.Equal([new DateOnly(2026, 10, 5)], SeasonRules.Weeks(today, new DateOnly(2026, 9, 1)));
    }

    [Fact]
    public void The_suggested_objective_follows_the_week_type_then_the_load_then_understanding()
    {
        // Congestion and PreSeason give Tactical whatever the understanding.
        Assert.Equal(Objective.Tactical, SeasonRules.Suggest(CalendarType.Congestion, 3, 80, true));
        Assert.Equal(Objective.Tactical, SeasonRules.Suggest(CalendarType.PreSeason, 0, 80, false));
        Assert.Equal(Objective.Balanced, SeasonRules.Suggest(CalendarType.SeasonEnd, 1, 30, false));
        // With the last flag true a Normal week stays Balanced even at 30, and with no
        // understanding it is Balanced too.
        Assert.Equal(Objective.Balanced, SeasonRules.Suggest(CalendarType.Normal, 1, 30, true));
        Assert.Equal(Objective.Balanced, SeasonRules.Suggest(CalendarType.Normal, 1, null, false));
        // Otherwise understanding decides: 49 gives Tactical, 70 Balanced and 72 Development.
        Assert.Equal(Objective.Tactical, SeasonRules.Suggest(CalendarType.Normal, 1, 49, false));
        Assert.Equal(Objective.Balanced, SeasonRules.Suggest(CalendarType.Normal, 1, 70, false));
        Assert.Equal(Objective.Development, SeasonRules.Suggest(CalendarType.Normal, 1, 72, false));
    }

    [Fact]
    public void PlanAhead_carries_each_weeks_training_into_the_readings_of_the_next()
    {
        var weeks = new[] { new DateOnly(2026, 10, 5), new DateOnly(2026, 10, 12), new DateOnly(2026, 10, 19) };
        var areas = new[] { Area(TacticalArea.PassingStyle, 50), Area(TacticalArea.PressingTrap, 60) };
        var asked = new List<(int Index, int? Understanding, WeekFocus Focus)>();

        // Every week trains Passing Style twice (id 0) and Pressing Trap once (id 6).
        var plans = SeasonRules.PlanAhead(weeks, areas, 40, (week, i, shown, understanding, focus) =>
        {
            asked.Add((i, understanding, focus));
            // Two days of three slots; the slots not holding 0 or 6 hold 300.
            return (Objective.Tactical, new[] { new[] { 0, 0, 300 }, new[] { 6, 300, 300 } });
        });

        // Each week's plan holds the readings at its start, so the first week shows the untouched
        // 50.
        Assert.Equal(50, plans[weeks[0]].Areas[0].Overall);
        // Two sessions add 4 to Passing Style's overall (50 to 54) and to its training (25 to 29);
        // one session adds 2 to Pressing Trap (60 to 62).
        Assert.Equal(54, plans[weeks[1]].Areas[0].Overall);
        Assert.Equal(29, plans[weeks[1]].Areas[0].Training);
        Assert.Equal(62, plans[weeks[1]].Areas[1].Overall);
        // The second week's training carries on: 54 + 4 = 58.
        Assert.Equal(58, plans[weeks[2]].Areas[0].Overall);
        // Six points over two areas add three to understanding each week.
        Assert.Equal([40, 43, 46], asked.Select(a => a.Understanding!.Value));
        // The third week's plan shows 46, the understanding it was asked with, before its own
        // training counts.
        Assert.Equal(46, plans[weeks[2]].Understanding);
        // In possession is weaker, so the weeks work on attack; the caller's list is left as it was.
        Assert.All(plans.Values, p => Assert.Equal(WeekFocus.Attack, p.Focus));
        Assert.Equal(50, areas[0].Overall);
    }

    [Fact]
    public void Training_is_capped_at_the_maximum_and_close_sides_lean_only_after_a_balanced_week()
    {
        // Three sessions of id 1 on a score of 99 would pass 100, so the overall stops at 100.
        var trained = SeasonRules.Trained([Area(TacticalArea.BuildUp, 99)], [[1, 1], [1, 500]]);
        Assert.Equal(100, trained[0].Overall);

        IReadOnlyList<AreaScore> close = [Area(TacticalArea.BuildUp, 60), Area(TacticalArea.PressingIntensity, 59)];
        // A one-point gap with no previous focus stays Balanced.
        Assert.Equal(WeekFocus.Balanced, SeasonRules.FocusOf(close, null));
        // After a Balanced week the same gap leans to Defence, the side of Pressing Intensity's
        // lower 59.
        Assert.Equal(WeekFocus.Defence, SeasonRules.FocusOf(close, WeekFocus.Balanced));
        // With only a Build Up score of 10, the week stays Balanced after a Balanced one.
        Assert.Equal(WeekFocus.Balanced, SeasonRules.FocusOf([Area(TacticalArea.BuildUp, 10)], WeekFocus.Balanced));
    }

    [Fact]
    public void Game_dates_read_back_from_their_packed_numbers_and_from_text()
    {
        var date = new DateOnly(2026, 8, 12);
        // GameValueOf and DateOfGameValue invert each other for this date.
        Assert.Equal(date, SeasonRules.DateOfGameValue(SeasonRules.GameValueOf(date)));
        // DateOfGameText finds the packed number inside the text; the leading 12 does not count as
        // a date.
        Assert.Equal(date, SeasonRules.DateOfGameText($"v12 id:{SeasonRules.GameValueOf(date)}x"));
        // Neither 12 nor 345 reads as a date, so the result is null.
        Assert.Null(SeasonRules.DateOfGameText("12 and 345"));
    }

    [Fact]
    public void Bonding_goes_to_the_early_weeks_of_low_cohesion_or_low_buy_in()
    {
        // A third value under BuyInLow earns one session even when the first is null, while a
        // second value of 4 gives none even with a first of 1 and a third of 10.
        Assert.Equal(2, SeasonRules.BondingSessions(2, 0, 30));
        Assert.Equal(1, SeasonRules.BondingSessions(4, 3));
        Assert.Equal(1, SeasonRules.BondingSessions(null, 1, SeasonRules.BuyInLow - 1));
        Assert.Equal(0, SeasonRules.BondingSessions(1, 4, 10));
    }
}
