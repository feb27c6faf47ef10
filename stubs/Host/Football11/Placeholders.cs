// Placeholder type for a game namespace that the plug-in imports but takes nothing from.
namespace Football11.AppCore { internal static class Placeholder { } }
