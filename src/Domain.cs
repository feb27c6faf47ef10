using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>One game-calendar match: day 0-6 from the week's start, and whether it is away.</summary>
internal readonly record struct Fixture(int Day, bool Away);

/// <summary>An area's demand on the tactic.</summary>
internal readonly record struct AreaScore(TacticalArea Area, int Overall, int Training);

/// <summary>What the week's plan is derived from.</summary>
internal record WeekRequest
(
    IReadOnlyList<Fixture> Fixtures,
    CalendarType Type,
    Objective Objective,
    IReadOnlyList<AreaScore> Areas,
    bool Youth,
    bool AgeGroup = true,
    int BondingSessions = 0,
    WeekFocus Focus = WeekFocus.Balanced,
    HarvestLevel Harvest = HarvestLevel.Off,
    int WeekNumber = 0);

/// <summary>A week's effect in sessions and condition points.</summary>
internal record Impact
(
    int TacticalSessions,
    int Injury,
    int Condition,
    int Fatigue,
    int Sharpness,
    int Happiness);

/// <summary>A built week: the sessions per day and the week's impact.</summary>
internal record WeekPlan(int[][] Days, Impact Impact);
