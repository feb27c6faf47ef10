/*
 * Immutable positional records nest into one scene: groups hold a mentor and mentee entries, while
 * single-player notes fill the lists outside any group.
 */
using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>
/// One player, read in one pair.
/// </summary>
internal record ScenePlayer(
    MentoringCandidate Player,
    MentoringEffect Effect,
    bool AtRisk,
    IReadOnlyList<string> Words,
    string Why);

/// <summary>
/// A pair, or a mentor with nobody who wants what she does.
/// </summary>
internal record SceneGroup(
    string Name,
    MentoringCandidate Mentor, string Line,
    bool Problem, bool Harms, string MentorWhy,
    IReadOnlyList<string> Passes,
    IReadOnlyList<ScenePlayer> Mentees,
    MentoringPull Pull);

/// <summary>
/// One player outside any group; the same shape serves the Alone, Left and MoveUp lists.
/// </summary>
internal record SceneNote(MentoringCandidate Player, string Line, string Why);

/// <summary>
/// MoveUp defaults to null when omitted, so readers must null-check it, unlike the other lists.
/// </summary>
internal record MentoringScene(
    string Title, string Reason,
    IReadOnlyList<SceneGroup> Groups,
    IReadOnlyList<SceneNote> Alone,
    IReadOnlyList<SceneNote> Left,
    bool Fallback,
    IReadOnlyList<SceneNote>? MoveUp = null);
