using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>What the game's own tactic screen says about a side's plan.</summary>
internal record TacticFacts(
    string Name, string OtherSlotName, int PrimarySlot, string Mentality, IReadOnlyList<string> Instructions,
    int Overall, int Understanding, int Ability, int BuyIn, int Information,
    IReadOnlyList<AreaScore> Areas, string Advice,
    IReadOnlyList<long> Positions = null, long LineOfEngagement = 0, long DefensiveLine = 0);
