/*
 * Pairs one group with its verdict and the pulls reported for it, as a single immutable value.
 */
namespace TrainingAssistant;

using System.Collections.Generic;

internal record MentoringReview(
    MentoringGroup Group,
    MentoringVerdict Verdict,
    IReadOnlyList<MentoringPull> Pulls);
