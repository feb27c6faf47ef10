/*
 * Holds one planning run's groups, leftovers and fallback flag; record equality compares the two
 * lists by reference, not by content.
 */
namespace TrainingAssistant;

using System.Collections.Generic;

internal record MentoringResult(
    IReadOnlyList<MentoringGroup> Groups,
    IReadOnlyList<MentoringLeftover> Leftovers,
    bool Fallback);
