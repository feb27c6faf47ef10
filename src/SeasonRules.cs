/*
 * Classifies each week of the season, suggests a training objective, decides bonding sessions and
 * a side-of-the-ball focus, and projects what training adds from one week to the next. Game dates
 * arrive either as packed numbers or as text and are turned into DateOnly values. Weeks and
 * FirstWeekToPlan produce the Mondays to plan, and FixturesOfWeek and MatchesInWeek turn games
 * into day columns and counts. PlanAhead drives the weekly loop: it asks FocusOf for a focus,
 * hands the current readings to a caller-supplied builder, then advances them with Trained so each
 * later week starts from what earlier weeks left. All members are static and share no state.
 */
namespace TrainingAssistant;

/// <summary>
/// What we know about the season ahead. Every field is optional: an unreadable
/// fixture list must degrade to "no season events", never to a crash.
/// </summary>
internal static class SeasonRules
{
    const int SeasonStartDays = 42;      // six weeks of build-up after the official kick-off
    const int SeasonEndWeeks = 4;        // the run-down before the last league match
    const int CongestionMatches = 3;     // three in a week leaves no room for bespoke sessions
    const int WeeksWhenEndIsUnknown = 12;   // with no end date the plan runs three months
    const int UnderstandingLow = 50;        // below this, teaching comes before drill work
    const int UnderstandingHigh = 70;       // above this there is room to push them further
    /// <summary>
    /// BondingSessions returns 0 from this week index on, so only weeks 0 to 3 ahead can get
    /// bonding.
    /// </summary>
    const int CohesionWeeksAhead = 4;
    const int CohesionVeryLow = 2;       // two bonding sessions
    const int CohesionLow = 4;           // one bonding session
    /// <summary>
    /// TiredThen treats only week indices 0 and 1 as tired.
    /// </summary>
    const int TiredWeeksAhead = 2;
    const int GainPerSession = 2;        // added to an area for each of its sessions in a week
    /// <summary>
    /// Trained caps both Overall and Training at this value.
    /// </summary>
    const int MaxScore = 100;
    const int SmallSideGap = 2;          // sides this close count as level

    /// <summary>
    /// Below this Buy-In an early week earns a bonding session even when cohesion
    /// is fine: a coach with low Buy-In slows the Understanding gain that the whole
    /// plan depends on.
    /// </summary>
    public const int BuyInLow = 45;

    /// <summary>
    /// What kind of week this will be.
    /// </summary>
    public static CalendarType AutoType(DateOnly weekStart, int fixtures, bool youth, SeasonFacts facts)
    {
        // The first official tie is the build-up's anchor.
        if (facts.FirstOfficialMatch is { } first && weekStart < MondayOf(first)) return CalendarType.PreSeason;

        // The checks run in order and the first match wins, so a youth week that is also congested
        // is still YouthDevelopment, and any week before the opener's Monday is PreSeason whatever
        // else holds.
        if (youth) return CalendarType.YouthDevelopment;
        // With three or more fixtures the week is Congestion even if it falls in the season-end or
        // season-start windows below.
        if (fixtures >= CongestionMatches) return CalendarType.Congestion;

        // The window runs from three weeks before the Monday of the last league match up to the
        // match date itself, so the last four Mondays count as SeasonEnd.
        if (facts.LastLeagueMatch is { } last
            && weekStart >= MondayOf(last).AddDays(-21) && weekStart <= last) return CalendarType.SeasonEnd;

        // With an opener on a Wednesday, weeks starting up to 41 days after it count as
        // SeasonStart, once they are no longer PreSeason.
        if (facts.FirstOfficialMatch is { } opener && weekStart < opener.AddDays(SeasonStartDays)) return CalendarType.SeasonStart;

        return CalendarType.Normal;
    }

    /// <summary>
    /// A starting point, not a prescription. Busy, tired or end-of-season weeks
    /// and weeks without an Understanding reading stay balanced.
    /// </summary>
    public static Objective Suggest(CalendarType type, int fixtures, int? understanding, bool squadTired)
    {
        // The order decides ties: a congested week is Tactical even though the next line would
        // make it Balanced.
        if (type is CalendarType.Congestion or CalendarType.OnLoan or CalendarType.PreSeason) return Objective.Tactical;
        if (type is CalendarType.SeasonEnd || fixtures >= CongestionMatches || squadTired) return Objective.Balanced;
        if (understanding is not { } u) return Objective.Balanced;

        // Understanding 50 to 70 stays Balanced, above 70 moves to Development, for example 72
        // gives Development and 49 gives Tactical.
        if (u >= UnderstandingLow) return u <= UnderstandingHigh ? Objective.Balanced : Objective.Development;
        return Objective.Tactical;
    }

    /// <summary>
    /// How many day columns can pass under a row before its name needs to be seen
    /// again.
    /// </summary>
    public static int LabelEvery(float rowHeight, float lineHeight)
        => rowHeight <= 0f ? 1 : Math.Max(1, (int)Math.Ceiling(lineHeight / rowHeight));

    /// <summary>
    /// Areas whose enum value is 3 or less count as in possession; every other area is out of
    /// possession.
    /// </summary>
    public static bool InPossession(TacticalArea area) => area <= TacticalArea.InPossessionShape;

    /// <summary>
    /// Average of whichever areas the week trains. -1 on a side means the week
    /// does not touch that side at all, which must not read as "strong", it is
    /// simply not covered.
    /// </summary>
    static double SideAverage(IReadOnlyList<AreaScore> areas, bool inPossession)
        => areas.Where(a => InPossession(a.Area) == inPossession).Select(a => (double)a.Overall).DefaultIfEmpty(-1).Average();

    /// <summary>
    /// An uncovered side keeps the -1 from SideAverage, so callers must not read it as a score.
    /// </summary>
    public static (int InPossession, int OutOfPossession) SideScores(IReadOnlyList<AreaScore> areas)
        => ((int)Math.Round(SideAverage(areas, true)), (int)Math.Round(SideAverage(areas, false)));

    /// <summary>
    /// Which side of the ball the week works on: the weaker one. Sides that are
    /// close only lean when the previous week was balanced.
    /// </summary>
    public static WeekFocus FocusOf(IReadOnlyList<AreaScore> areas, WeekFocus? previous)
    {
        // Both averages are unrounded here, so the gap test below works on fractions rather than
        // the rounded side scores.
        var attack = SideAverage(areas, true);
        var defence = SideAverage(areas, false);

        // A week with only one side to go on is no lean either way.
        if (attack < 0 || defence < 0) return WeekFocus.Balanced;
        // Close sides lean only right after a Balanced week: with 60 against 59.5, a week after a
        // Defence week gets Balanced, and the week after that can lean again. A null previous also
        // counts as not Balanced, so the first week with close sides is Balanced.
        if (Math.Abs(attack - defence) < SmallSideGap && previous != WeekFocus.Balanced) return WeekFocus.Balanced;
        // The weaker side gets the work: attack 62 against defence 55 gives Attack.
        return attack > defence ? WeekFocus.Defence : WeekFocus.Attack;
    }

    /// <summary>
    /// The date of the earliest fixture in the league; null without fixtures.
    /// </summary>
    public static DateOnly? FirstLeagueMatch(IReadOnlyCollection<(DateOnly Date, long Comp)> fixtures)
    {
        // Without this guard Min would throw on an empty sequence; with fixtures present the
        // league group is never empty.
        if (fixtures.Count == 0) return null;
        var league = LeagueOf(fixtures);
        return fixtures.Where(f => f.Comp == league).Min(f => f.Date);
    }

    /// <summary>
    /// The competition with the most dated fixtures is taken to be the league.
    /// </summary>
    public static long LeagueOf(IEnumerable<(DateOnly Date, long Comp)> fixtures)
        => fixtures.GroupBy(f => f.Comp).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

    /// <summary>
    /// Bonding is needed because Team Cohesion raises Understanding-gain, so an
    /// early week with low cohesion goes to bonding rather than drills. Only in
    /// the first weeks ahead, and only while it is genuinely low.
    /// </summary>
    public static int BondingSessions(int? cohesionLevel, int weeksAhead, int? buyIn = null)
    {
        if (weeksAhead >= CohesionWeeksAhead) return 0;

        // Cohesion 2 or less gives two sessions, 3 or 4 gives one, anything higher or no reading
        // gives none.
        var fromCohesion = cohesionLevel is { } c ? c <= CohesionVeryLow ? 2 : c <= CohesionLow ? 1 : 0 : 0;

        // Low Buy-In without a cohesion problem still earns one session early on.
        var fromLowBuyIn = buyIn is { } b && b < BuyInLow ? 1 : 0;

        // The larger of the two counts wins rather than the sum, so very low cohesion with low
        // Buy-In still gives two sessions, not three.
        return Math.Max(fromCohesion, fromLowBuyIn);
    }

    /// <summary>
    /// The readings shown in a later week are only ever as current as the last
    /// week written, so they have to be advanced as the plan is extended. Working
    /// on copies means the scores on screen still reflect what a player actually
    /// sees by the time their cursor reaches that week.
    /// </summary>
    public static Dictionary<DateOnly, PlannedWeek> PlanAhead(
        IReadOnlyList<DateOnly> weeks, IReadOnlyList<AreaScore> areas, int? understanding,
        Func<DateOnly, int, IReadOnlyList<AreaScore>, int?, WeekFocus, (Objective Objective, int[][] Days)> build)
    {
        var plans = new Dictionary<DateOnly, PlannedWeek>();
        // shown and shownUnderstanding are the readings as they will stand at the start of the
        // week being planned; the caller's list is never modified.
        var (shown, shownUnderstanding) = (areas, understanding);

        // Starting from null makes close sides in the first week Balanced, because FocusOf treats
        // null as not Balanced.
        WeekFocus? previous = null;
        for (var i = 0; i < weeks.Count; i++)
        {
            var focus = FocusOf(shown, previous);
            previous = focus;
            var (objective, days) = build(weeks[i], i, shown, shownUnderstanding, focus);
            // The week keeps the readings from before its own training, so each stored week shows
            // what the squad brings into it.
            plans[weeks[i]] = new PlannedWeek(weeks[i], objective, days, shown, shownUnderstanding, focus);

            var after = Trained(shown, days);
            // Understanding rises by the average gain per area, truncated: four areas gaining 6
            // points in total add 6 / 4 = 1. With no reading it stays null for every later week.
            if (shown.Count > 0 && shownUnderstanding is { } u) shownUnderstanding = u + (after.Sum(a => a.Overall) - shown.Sum(a => a.Overall)) / shown.Count;

            shown = after;
        }
        return plans;
    }

    /// <summary>
    /// What training a week would leave behind: each session of an area adds a
    /// fixed gain to it, capped at the maximum score.
    /// </summary>
    public static IReadOnlyList<AreaScore> Trained(IReadOnlyList<AreaScore> areas, int[][] days)
    {
        // All days are flattened, so a session id counts once for every day it appears in.
        var sessions = days.SelectMany(day => day).ToList();
        return areas.Select(area =>
        {
            // Ids are matched against the area's enum value; sessions matching no area add
            // nothing.
            var trained = sessions.Count(id => id == (int)area.Area) * GainPerSession;
            // An area at 97 with two sessions becomes min(100, 101) = 100, and Training is raised
            // and capped the same way.
            return area with { Overall = Math.Min(MaxScore, area.Overall + trained), Training = Math.Min(MaxScore, area.Training + trained) };
        }).ToList();
    }

    /// <summary>
    /// A squad tired today only counts as tired in the first weeks ahead.
    /// </summary>
    public static bool TiredThen(bool tiredToday, int weeksAhead) => tiredToday && weeksAhead < TiredWeeksAhead;

    /// <summary>
    /// The Mondays from this week up to the week of the end date; without an end
    /// date a fixed number of weeks.
    /// </summary>
    public static IReadOnlyList<DateOnly> Weeks(DateOnly today, DateOnly? end)
    {
        var first = MondayOf(today);
        // An end on or after this Monday runs to the end's Monday; an end already past gives only
        // this week; no end gives twelve Mondays, the last 77 days after the first.
        var last = end is { } e && e >= first ? MondayOf(e) : end is { } ? first : first.AddDays(7 * (WeeksWhenEndIsUnknown - 1));

        var weeks = new List<DateOnly>();
        // Both ends are included, so an end in the current week still yields one Monday.
        for (var week = first; week <= last; week = week.AddDays(7)) weeks.Add(week);

        return weeks;
    }

    /// <summary>
    /// Sunday has DayOfWeek 0, so (0 + 6) % 7 = 6 moves it back six days to its Monday; Monday
    /// gives 0 and stays put.
    /// </summary>
    public static DateOnly MondayOf(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>
    /// The game stores a date as year&lt;&lt;17 | dayOfYear&lt;&lt;8.
    /// </summary>
    public static DateOnly DateOfGameValue(long value)
    {
        // The year sits from bit 17 up and the day of year in the nine bits from bit 8, so the low
        // eight bits are ignored.
        var year = (int)(value >> 17);
        var dayOfYear = (int)((value >> 8) & 0x1FF);
        // Day of year 1 maps to 1 January, hence the minus one.
        return new DateOnly(year, 1, 1).AddDays(dayOfYear - 1);
    }

    /// <summary>
    /// Reads a stored game date out of text: the first number large enough to be one.
    /// </summary>
    public static DateOnly? DateOfGameText(string text)
    {
        // Every non-digit becomes a space, so numbers split apart even when glued to letters or
        // punctuation.
        var digits = new string((text ?? "").Select(c => char.IsDigit(c) ? c : ' ').ToArray());

        foreach (var n in digits.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only numbers above 16777216 are taken as a packed date; smaller numbers in the text
            // are skipped, and the first larger one is used.
            if (long.TryParse(n, out var value) && value > 16777216L) return DateOfGameValue(value);
        }

        return null;
    }

    /// <summary>
    /// A week already under way reads perfectly well from today onwards. Only
    /// from Friday on does planning start with next week.
    /// </summary>
    public static DateOnly FirstWeekToPlan(DateOnly today)
    {
        var monday = MondayOf(today);
        // The gap to Sunday is 2 on Friday, 1 on Saturday and 0 on Sunday, so those days plan from
        // next Monday; Thursday leaves 3 and keeps this week.
        return monday.AddDays(6).DayNumber - today.DayNumber < 3 ? monday.AddDays(7) : monday;
    }

    /// <summary>
    /// A date packed the way the game stores it.
    /// </summary>
    public static long GameValueOf(DateOnly date)
        => ((long)date.Year << 17) | ((long)date.DayOfYear << 8);

    /// <summary>
    /// The games around a week as day columns counted from its Monday, from the
    /// day before to the day after, in day order.
    /// </summary>
    public static IReadOnlyList<Fixture> FixturesOfWeek(DateOnly weekStart, IEnumerable<(DateOnly Date, bool InUse)> games)
        => games.Select(g => new Fixture(g.Date.DayNumber - weekStart.DayNumber, g.InUse))
            .Where(f => f.Day is >= -1 and <= 7)
            .OrderBy(f => f.Day)
            .ToList();

    /// <summary>
    /// The matches played from Monday to Sunday.
    /// </summary>
    public static int MatchesInWeek(IEnumerable<Fixture> fixtures) => fixtures.Count(f => f.Day is >= 0 and <= 6);
}
