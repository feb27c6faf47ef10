// Stand-in for the game's translation manager and live match data, and a placeholder type for each
// game namespace that the plug-in imports but takes nothing from.
namespace SI.Translation
{
    // The language the game shows, which a runner or test sets from its world.
    public static class TranslationManager
    {
        public static string CurrentLanguage { get; set; } = "English";
    }
}

namespace SI.GP.Data
{
    public class LiveMatchController : Il2CppSystem.Object
    {
        public bool InPossession { get; set; }
    }
}

namespace SI.DbEntry { internal static class Placeholder { } }
namespace SI.FacePack { internal static class Placeholder { } }
namespace SI.GameStateManagement { internal static class Placeholder { } }
namespace SI.UI { internal static class Placeholder { } }
namespace SI.UIManagement.Content { internal static class Placeholder { } }
namespace SI.UIManagement.Overlays.Context { internal static class Placeholder { } }
namespace SI.WorldUIControllers { internal static class Placeholder { } }
