/*
 * Immutable positional records nest top-down: a MentoringInput holds one MentoringFacts per team,
 * and each holds its groups; all compare by value.
 */
using System;
using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>
/// Names and ids are two separate lists, and the record does not check that their lengths match.
/// </summary>
internal record MentoringGroupFacts(
    string Name,
    IReadOnlyList<string> PlayerNames,
    IReadOnlyList<long> PlayerIds);

internal record MentoringFacts(
    TeamFacts Team,
    IReadOnlyList<MentoringPlayer> Players,
    IReadOnlyList<MentoringGroupFacts> Groups);

/// <summary>
/// Memory is keyed by long, the same type as the group PlayerIds.
/// </summary>
internal record MentoringInput(
    IReadOnlyList<MentoringCandidate> Candidates,
    IReadOnlyList<MentoringFacts> Teams,
    IReadOnlyDictionary<long, PersonValues> Memory,
    string MemoryVersion);
