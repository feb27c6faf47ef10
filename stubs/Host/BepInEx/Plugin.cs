// Stand-in for BepInEx's plug-in attribute and its folders. The folders sit under one game folder,
// the current one unless a runner or test points them elsewhere with UseGameRoot.
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        static Paths() => UseGameRoot(Environment.CurrentDirectory);

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        public static void UseGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
