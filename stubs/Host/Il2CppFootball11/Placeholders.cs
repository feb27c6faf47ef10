// Placeholder type for a game namespace that the plug-in imports but takes nothing from.
namespace Il2CppFootball11.AppCore { internal static class Placeholder { } }
