namespace TrainingAssistant;

/// <summary>The season's own dates as the game set them.</summary>
internal record SeasonFacts(DateOnly? FirstOfficialMatch, DateOnly? LastLeagueMatch);

/// <summary>
/// What a week was planned for: its objective, its days and the areas it was read against, together with the
/// squad's understanding at the time and the week's focus.
/// </summary>
internal record PlannedWeek(DateOnly Week, Objective Objective, int[][] Days, IReadOnlyList<AreaScore> Areas,
    int? Understanding, WeekFocus Focus = WeekFocus.Balanced);
