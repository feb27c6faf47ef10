// Stand-in for the game's translation manager and live match data, and a placeholder type for each
// game namespace that the plug-in imports but takes nothing from.
namespace SI.Translation
{
    // The language the game shows, which a runner or test sets from its world. Until it is set the
    // game has no current language, and reading it throws.
    public static class TranslationManager
    {
        static string language;

        public static string CurrentLanguage
        {
            get => language ?? throw new InvalidOperationException("The game has no current language yet");
            set => language = value;
        }
    }
}

namespace SI.GP.Data
{
    public class LiveMatchController : Il2CppSystem.Object
    {
        public bool InPossession { get; }
    }
}

namespace SI.DbEntry { internal static class Placeholder { } }
namespace SI.FacePack { internal static class Placeholder { } }
namespace SI.GameStateManagement { internal static class Placeholder { } }
namespace SI.UI { internal static class Placeholder { } }
namespace SI.UIManagement.Content { internal static class Placeholder { } }
namespace SI.UIManagement.Overlays.Context { internal static class Placeholder { } }
namespace SI.WorldUIControllers { internal static class Placeholder { } }
