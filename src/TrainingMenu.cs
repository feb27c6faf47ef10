using SI.Core;

namespace TrainingAssistant;

/// <summary>
/// The training screen's current selections and their option lists.
/// </summary>
internal record TrainingMenu(
    TypedValue Training,
    TypedValue Focus, TypedValue FocusList,
    TypedValue RoleIn, TypedValue RoleInList,
    TypedValue RoleOut, TypedValue RoleOutList,
    TypedValue IntensityList);
