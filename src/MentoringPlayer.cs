using SI.Core;
using SI.GP.Data;

namespace TrainingAssistant
{
    /// <summary>One player as the game lists them: who they are, where they play, and how well.</summary>
    internal record MentoringPlayer(TypedValue Reference, long Person, string Name, int Age, bool Youth,
        string Position, long BestPosition, string Label, int Determination, int Leadership, int Potential,
        long HierarchyCategory, string HierarchyWord);
}
