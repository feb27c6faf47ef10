/*
 * Holds one team as the plugin uses it: names, id, flags, training group and optional reference.
 */
using SI.Core;

namespace TrainingAssistant
{
    internal record TeamFacts(
        string Name,
        string ShortName,
        long UniqueId,
        bool FirstTeam,
        bool AgeGroup,
        bool HumanControlled,
        bool CanTakeOver,
        TypedValue? TrainingGroup,
        TypedValue? Reference = null);
}
