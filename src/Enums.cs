namespace TrainingAssistant;

// The plan JSON stores CalendarType, Objective and HarvestLevel as numbers, so their numbers
// must not change once plans are saved.

/// <summary>The kind of week the calendar gives a team.</summary>
internal enum CalendarType { Normal, SeasonStart, Final, SeasonEnd, PreSeason, Congestion, YouthDevelopment, OnLoan }

/// <summary>What a team's season plan aims at.</summary>
internal enum Objective { Balanced, Tactical, Physical, Effectiveness, Development }

/// <summary>The side of play a week leans to.</summary>
internal enum WeekFocus { Balanced, Attack, Defence }

/// <summary>
/// The training preset's level, shown by its name. 0 is the preset switched off; the youth teams
/// take A, which is also the level the switch turns on.
/// </summary>
internal enum HarvestLevel { Off = 0, None = Off, Normal = Off, A = 1, B = 2, C = 3 }

/// <summary>
/// A tactical area. The number is the id of the tactical session that trains it (0-3 in
/// possession), and the name is its field under the tactic's TacticalEffectiveness.
/// </summary>
internal enum TacticalArea
{
    PassingStyle = 0, BuildUp = 1, ChanceCreation = 2, InPossessionShape = 3,
    LineOfEngagement = 4, PressingIntensity = 5, PressingTrap = 6, OutOfPossessionShape = 7,
}

/// <summary>The group a training session belongs to.</summary>
internal enum SessionGroup { Tactical, Preparation, Development, Physical, Extra, Match }

/// <summary>How a player's personality label reads for mentoring.</summary>
internal enum LabelTier { Unknown, Negative, Neutral, Good, Excellent }

/// <summary>The part of the pitch a player's best position lies in.</summary>
internal enum MentoringSector { Unknown, Goalkeeper, Defender, Midfielder, Attacker }

/// <summary>A mentor's effect on a mentee; the number indexes four-entry arrays.</summary>
internal enum MentoringEffect { None = 0, Slight = 1, Medium = 2, Significant = 3 }

/// <summary>A mentoring group's review: a mentee held back, no gain for some mentee, or all above.</summary>
internal enum MentoringVerdict { Above, Good = Above, Flat, Weak = Flat, Pulled, Harmful = Pulled }

/// <summary>The outcome of writing a week to the game's calendar.</summary>
internal enum WriteResult { Written, Ok = Written, Unchanged, Failed, NeedsImport, NotEditable, NotInCharge, NoCalendarOnScreen, NotAccepted }
