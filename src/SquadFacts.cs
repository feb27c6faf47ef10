using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>A stable view of one player for the planner.</summary>
internal record PlayerFacts(SI.Core.TypedValue Reference, long Person,
                            string Name, int Age, string Positions,
                            int Condition, int Sharpness,
                            string Happiness, string HappyReason,
                            string Complaint, string Workload,
                            double? Rating,
                            string Focus, bool CanFocus,
                            string RoleIn, string Suitability, bool CanRole,
                            string RoleOut,
                            string Intensity, bool CanIntensity,
                            string IntensityWanted, long BestPosition,
                            IReadOnlyList<RoleAttribute> Attributes,
                            IReadOnlyList<FocusChoice> Focuses,
                            string? AutomaticIntensity = null);

/// <summary>The squad and every place it is deployed.</summary>
internal record SquadFacts(IReadOnlyList<PlayerFacts> Players,
                           IReadOnlyList<TacticPlace> Places);
