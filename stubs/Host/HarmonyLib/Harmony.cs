// Stand-in for the forms of HarmonyLib that the plug-in calls and the Lib.Harmony package lacks:
// patching every [HarmonyPatch] class of a type under an id, and undoing an id's patches. The
// patching itself is handed on to Lib.Harmony.
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HarmonyPatch : Attribute
    {
        public HarmonyPatch(Type declaringType, string methodName, params Type[] argumentTypes)
        {
            DeclaringType = declaringType;
            MethodName = methodName;
            ArgumentTypes = argumentTypes;
        }

        public Type DeclaringType { get; }
        public string MethodName { get; }
        public Type[] ArgumentTypes { get; }
    }

    public class Harmony
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        readonly LibHarmony::HarmonyLib.Harmony patcher;

        Harmony(string id) => patcher = new LibHarmony::HarmonyLib.Harmony(id);

        // The type's Prefix method goes before the method its [HarmonyPatch] names.
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            var patch = type.GetCustomAttribute<HarmonyPatch>()
                ?? throw new ArgumentException($"{type.Name} has no [HarmonyPatch]");
            var original = patch.ArgumentTypes.Length == 0
                ? patch.DeclaringType.GetMethod(patch.MethodName, Any)
                : patch.DeclaringType.GetMethod(patch.MethodName, Any, null, patch.ArgumentTypes, null);
            var prefix = type.GetMethod("Prefix", Any);
            harmony.patcher.Patch(original ?? throw new MissingMethodException(patch.DeclaringType.Name, patch.MethodName),
                prefix: prefix == null ? null : new LibHarmony::HarmonyLib.HarmonyMethod(prefix));
            return harmony;
        }

        public static void UnpatchID(string harmonyID) =>
            new LibHarmony::HarmonyLib.Harmony(harmonyID).UnpatchAll(harmonyID);
    }
}
