/*
 * Builds a team's training week and reads one back. Build lays the match days, the day after each
 * match (recovery) and the day before (preparation), then fills the free days from the objective,
 * the calendar type and the week's focus, weakest areas first, or, while the preset is on, lays
 * its one working day and rest. Every session goes through SessionCatalog's limits. WithHandEdits
 * puts the player's own slots over a built week, Title names a week by text keys, Measure sums the
 * sessions' effects and DaysOffTheMatch flags the days left free next to a match. All members are
 * static and share no state.
 */
namespace TrainingAssistant;

/// <summary>
/// The week planner: what the planner window and the week card ask for a week's sessions, their
/// name and their effect. The rules are the ones the Why*, Tip* and Harvest* texts tell the player.
/// </summary>
internal static class WeekRules
{
    const int DaysInWeek = 7, SlotsInDay = 3;

    // The preparation sessions: in possession, out of possession, and the set pieces.
    static readonly int[] PrepareAttack = [100, 101, 102], PrepareDefence = [103, 104, 105], SetPieces = [106, 107, 108];

    /// <summary>
    /// The week's sessions, seven days of three, and their impact.
    /// </summary>
    public static WeekPlan Build(WeekRequest request)
    {
        var days = Enumerable.Range(0, DaysInWeek).Select(_ => new[] { SessionCatalog.Rest, SessionCatalog.Rest, SessionCatalog.Rest }).ToArray();
        bool Match(int day) => request.Fixtures.Any(f => f.Day == day);
        // How far a day is from the nearest match, the day before and the day after the week included.
        int Distance(int day) => request.Fixtures.Select(f => Math.Abs(f.Day - day)).DefaultIfEmpty(int.MaxValue).Min();

        // The first candidate that the week still has room for takes the slot; with none, Rest.
        void Put(int day, int slot, int[] candidates)
        {
            days[day][slot] = candidates.Where(id => Fits(days, id, request.AgeGroup)).DefaultIfEmpty(SessionCatalog.Rest).First();
        }

        // The match day holds the match, with travel first for an away one.
        foreach (var fixture in request.Fixtures.Where(f => f.Day is >= 0 and < DaysInWeek))
            days[fixture.Day] = [fixture.Away ? SessionCatalog.Travel : SessionCatalog.Rest, SessionCatalog.Rest, SessionCatalog.Match];
        var open = Enumerable.Range(0, DaysInWeek).Where(d => !Match(d)).ToList();
        var matches = SeasonRules.MatchesInWeek(request.Fixtures);

        // Youth teams stay on A, and a week with three matches drops one level.
        var level = request.Youth && request.Harvest != HarvestLevel.Off ? HarvestLevel.A : request.Harvest;
        if (level > HarvestLevel.A && matches >= 3) level -= 1;
        if (level != HarvestLevel.Off)
        {
            // One day of work, the one furthest from the matches; every other day is Rest.
            var work = open.OrderByDescending(Distance).Take(1).ToList();
            foreach (var day in work)
            {
                Put(day, 0, [SessionCatalog.Conditioning]);
                Put(day, 1, [SessionCatalog.AttackingBallWork, SessionCatalog.AttackingBalanced]);
                Put(day, 2, [SessionCatalog.DefensiveBallWork, SessionCatalog.DefendingBalanced]);
            }
            // B adds 2 tactical areas and C 6, on the eves of the matches, turning with the week
            // number so that each area comes back once a month.
            var count = level == HarvestLevel.C ? 6 : level == HarvestLevel.B ? 2 : 0;
            var areaCount = Enum.GetValues<TacticalArea>().Length;
            var areas = Enumerable.Range(0, count).Select(k => (request.WeekNumber * count + k) % areaCount).ToList();
            int UntilMatch(int day) => request.Fixtures.Where(f => f.Day > day).Select(f => f.Day - day).DefaultIfEmpty(int.MaxValue).Min();
            var slots = open.Except(work).OrderBy(UntilMatch).ThenByDescending(d => d)
                .SelectMany(d => Enumerable.Range(0, SlotsInDay).Select(s => (Day: d, Slot: s)));
            foreach (var (area, (day, slot)) in areas.Zip(slots)) Put(day, slot, [area]);
            return new WeekPlan(days, Measure(days));
        }

        // With two matches or more the squad's condition comes first, except at the season's start
        // and in pre-season.
        var conditionFirst = ConditionFirst(request.Type, matches);
        var final = request.Type == CalendarType.Final;

        // The weakest areas first, those on the week's focus side before the others. Youth teams
        // only take the weakest.
        var order = request.Areas.Count == 0
            ? Enum.GetValues<TacticalArea>().Select(a => (int)a).ToList()
            : request.Areas.OrderBy(a => OffFocus(a.Area, request.Focus)).ThenBy(a => a.Overall).ThenBy(a => a.Training)
                .Select(a => (int)a.Area).ToList();
        if (request.Youth) order = order.Take(2).ToList();
        var nextArea = 0;
        int[] Area() => [order[nextArea++ % order.Count]];

        var nextBallWork = 0;
        int[] BallWork() => request.Focus == WeekFocus.Defence || request.Focus == WeekFocus.Balanced && nextBallWork++ % 2 == 1
            ? [SessionCatalog.DefensiveBallWork, SessionCatalog.DefendingBalanced, SessionCatalog.AttackingBallWork, SessionCatalog.AttackingBalanced]
            : [SessionCatalog.AttackingBallWork, SessionCatalog.AttackingBalanced, SessionCatalog.DefensiveBallWork, SessionCatalog.DefendingBalanced];

        int[] Prepare(bool setPiecesFirst)
        {
            var prepare = request.Focus switch
            {
                WeekFocus.Attack => PrepareAttack.Concat(PrepareDefence),
                WeekFocus.Defence => PrepareDefence.Concat(PrepareAttack),
                _ => PrepareAttack.Zip(PrepareDefence, (a, b) => new[] { a, b }).SelectMany(pair => pair),
            };
            return (setPiecesFirst ? SetPieces.Concat(prepare) : prepare.Concat(SetPieces)).ToArray();
        }

        // Fitness goes on the days furthest from the matches: heavy from three days away, never
        // heavy when condition comes first.
        int[] Fitness(int day) => conditionFirst ? [SessionCatalog.LightConditioning]
            : Distance(day) >= 3 ? [SessionCatalog.HeavyConditioning, SessionCatalog.Conditioning, SessionCatalog.LightConditioning]
            : [SessionCatalog.Conditioning, SessionCatalog.LightConditioning];

        int[] Light() => [SessionCatalog.LightConditioning];
        int[] Individual() => [SessionCatalog.IndividualDevelopment];

        var free = new List<int>();
        foreach (var day in open)
        {
            bool after = Match(day - 1), eve = Match(day + 1);
            if (after && eve)
            {
                // Barely time to recover and prepare the next one.
                Put(day, 0, [SessionCatalog.Recovery]);
                Put(day, 1, Prepare(false));
            }
            else if (after)
                Put(day, 0, [SessionCatalog.Recovery]);
            else if (eve || final && Match(day + 2))
            {
                // The day before a match prepares it; before a final that day goes to set pieces,
                // and the day before it to preparing.
                for (var slot = 0; slot < SlotsInDay; slot++) Put(day, slot, Prepare(final && eve));
            }
            else free.Add(day);
        }

        var bonding = request.BondingSessions;
        foreach (var day in free)
        {
            Func<int[]>[] slots = request.Youth ? [Individual, BallWork, Area] : request.Objective switch
            {
                Objective.Tactical => [Area, Area, Area],
                Objective.Effectiveness => [Area, Area, BallWork],
                Objective.Physical => [() => Fitness(day), () => Fitness(day), Area],
                // One area of the tactic keeps it going.
                Objective.Development => [Individual, BallWork, () => days.SelectMany(d => d).Any(IsTactical) ? BallWork() : Area()],
                _ => [Light, Area, Individual],
            };
            if (request.Type == CalendarType.PreSeason) slots[0] = () => Fitness(day);
            if (request.Type == CalendarType.SeasonStart) (slots[0], slots[1]) = (Light, Area);
            if (request.Type == CalendarType.SeasonEnd) slots[2] = () => [SessionCatalog.Rest];
            if (bonding-- > 0) slots[2] = () => [SessionCatalog.TeamBonding];
            for (var slot = 0; slot < SlotsInDay; slot++) Put(day, slot, slots[slot]());
        }
        return new WeekPlan(days, Measure(days));
    }

    /// <summary>
    /// The built days with the hand-edited slots over them; a slot the player never set is -1.
    /// </summary>
    public static int[][] WithHandEdits(int[][] suggested, int[][]? hand) =>
        hand == null ? suggested
        : suggested.Select((day, d) => day.Select((id, s) => hand[d][s] >= 0 ? hand[d][s] : id).ToArray()).ToArray();

    /// <summary>
    /// The week's name and subject as text keys: the focus (or condition, with two matches or
    /// more), then the occasion, the matches or the objective. Youth weeks are named as such, with
    /// no subject but the occasion.
    /// </summary>
    public static (string Name, string? Subject) Title(CalendarType type, Objective objective, int matches, WeekFocus focus, bool youth)
    {
        var occasion = type switch
        {
            CalendarType.PreSeason => "SubjectPreSeason",
            CalendarType.SeasonStart => "SubjectSeasonStart",
            CalendarType.Final => "SubjectFinal",
            CalendarType.SeasonEnd => "SubjectSeasonEnd",
            CalendarType.Congestion => "SubjectCongestion",
            _ => null,
        };
        if (youth) return ("TypeYouthDevelopment", occasion);
        return (ConditionFirst(type, matches) ? "FocusCondition" : "Focus" + focus,
            occasion ?? (matches >= 3 ? "SubjectCongestion" : matches == 2 ? "SubjectTwoMatches" : "Subject" + objective));
    }

    /// <summary>
    /// The sum of the sessions' effects, and how many of them are tactical.
    /// </summary>
    public static Impact Measure(int[][] days)
    {
        var sessions = days.SelectMany(day => day).Select(SessionCatalog.Get).ToList();
        return new Impact(sessions.Count(s => s.Group == SessionGroup.Tactical), sessions.Sum(s => s.Injury),
            sessions.Sum(s => s.Condition), sessions.Sum(s => s.Fatigue), sessions.Sum(s => s.Sharpness), sessions.Sum(s => s.Happiness));
    }

    /// <summary>
    /// For each day, whether it is left free, nothing but rest or travel, next to a match.
    /// </summary>
    public static bool[] DaysOffTheMatch(int[][] days)
    {
        bool Match(int day) => day >= 0 && day < days.Length && days[day].Contains(SessionCatalog.Match);
        return days.Select((day, d) => !Match(d) && (Match(d - 1) || Match(d + 1))
            && day.All(id => SessionCatalog.Get(id).Assignable)).ToArray();
    }

    /// <summary>
    /// The weeks whose condition comes first: two matches or more, outside the season's start and
    /// pre-season.
    /// </summary>
    static bool ConditionFirst(CalendarType type, int matches) =>
        matches >= 2 && type is not (CalendarType.SeasonStart or CalendarType.PreSeason);

    static bool OffFocus(TacticalArea area, WeekFocus focus) =>
        focus != WeekFocus.Balanced && SeasonRules.InPossession(area) != (focus == WeekFocus.Attack);

    static bool IsTactical(int id) => SessionCatalog.Get(id).Group == SessionGroup.Tactical;

    /// <summary>
    /// Whether the week still has room for a session: offered to the team, under its own weekly
    /// count, and under its group's, which Rest and Travel do not count against.
    /// </summary>
    static bool Fits(int[][] days, int id, bool ageGroup)
    {
        var session = SessionCatalog.Get(id);
        var placed = days.SelectMany(day => day).Select(SessionCatalog.Get).ToList();
        return SessionCatalog.OfferedTo(id, ageGroup)
            && placed.Count(s => s.Id == id) < session.MaxPerWeek
            && (session.Assignable || placed.Count(s => s.Group == session.Group && !s.Assignable) < SessionCatalog.GroupLimit(session.Group));
    }
}
