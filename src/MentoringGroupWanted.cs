using SI.Core;

namespace TrainingAssistant;

/// <summary>What the tutor is thinking about putting the squad into, as the engine sees it.</summary>
/// <param name="Players">The people in it, in the order they are shown.</param>
internal record MentoringGroupWanted(string Name, IReadOnlyList<(long Person, TypedValue Reference)> Players);
