/*
 * One directed pull between two candidates with its traits; swapping From and To gives a
 * different, unequal record.
 */
namespace TrainingAssistant;

using System.Collections.Generic;

internal record MentoringPull(
    MentoringCandidate From,
    MentoringCandidate To,
    IReadOnlyList<string> Traits);
