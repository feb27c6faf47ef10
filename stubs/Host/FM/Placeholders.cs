// Placeholder types for the game namespaces under FM that the plug-in imports but takes nothing from.
namespace FM.Bindings.Calendar { internal static class Placeholder { } }
namespace FM.Bindings.PlayerImage { internal static class Placeholder { } }
namespace FM.LiveMatch { internal static class Placeholder { } }
namespace FM.Message.Bindings { internal static class Placeholder { } }
namespace FM.Message.Data { internal static class Placeholder { } }
namespace FM.Message.UI { internal static class Placeholder { } }
namespace FM.UI { internal static class Placeholder { } }
