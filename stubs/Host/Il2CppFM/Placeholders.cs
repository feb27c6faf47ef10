// Placeholder type for a game namespace that the plug-in imports but takes nothing from.
namespace Il2CppFM.UI { internal static class Placeholder { } }
