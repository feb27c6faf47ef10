namespace TrainingAssistant;

/// <summary>
/// One training session: its effects on the squad and how often it may be
/// picked in a week.
/// </summary>
internal readonly record struct Session(
    int Id, string Name, SessionGroup Group,
    int Condition, int Fatigue, int Injury, int Sharpness, int Happiness,
    int MaxPerWeek, bool Assignable);
