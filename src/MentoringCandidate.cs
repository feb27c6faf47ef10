/*
 * Immutable records describing mentoring candidates, the grouping settings with their defaults,
 * the groups formed and the players left without a group.
 */
namespace TrainingAssistant;

using System.Collections.Generic;

/// <summary>
/// InGroup defaults to false and the trailing string fields to empty strings, so a candidate can be
/// built without supplying them.
/// </summary>
internal record MentoringCandidate(long Person, string Name, int Age, bool Youth, MentoringSector Sector, string Label, LabelTier Tier, int Hierarchy, int Determination, HiddenPersonality Hidden, int Potential, bool InGroup = false, string HierarchyWord = "", string Position = "", string Team = "");

internal record MentoringOptions
{
    public bool IncludeSub20 { get; init; }
    public int MentorMinAge { get; init; } = 24;
    public int MenteeMaxAge { get; init; } = 21;
    /// <summary>
    /// A looser mentee age cap than MenteeMaxAge, 23 against the default 21.
    /// </summary>
    public int MenteeMaxAgeIfMentorsLeft { get; init; } = 23;
    public int GroupSize { get; init; } = 3;
    public int MaxGroups { get; init; } = 6;
}

internal record MentoringGroup(MentoringCandidate Mentor, IReadOnlyList<MentoringCandidate> Mentees, IReadOnlyList<string> ReasonKeys, bool Fallback, bool HierarchyUnchecked, IReadOnlyList<IReadOnlyList<string>> Losses);
internal record MentoringLeftover(MentoringCandidate Player, string ReasonKey);
