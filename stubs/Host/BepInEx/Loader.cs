// Stand-in for BepInEx's IL2CPP plug-in base and chain loader. The runner plays the loader: it adds
// each plug-in it loads to IL2CPPChainloader.Instance.Plugins, calls Load, and then, once a frame,
// the plug-in's UpdateComponents, which calls Update on every component it added, as Unity does.
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        readonly List<Il2CppObjectBase> components = new();

        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();

        // The component is created through its (IntPtr) constructor, as Il2CppInterop does for an injected type,
        // which must have been registered first.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T).Name} is not registered in Il2Cpp");
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            components.Add(component);
            return component;
        }

        // A destroyed component gets no more updates, as in Unity.
        public void UpdateComponents()
        {
            components.RemoveAll(component => component is UnityEngine.Object unity && unity == null);
            foreach (var component in components.ToArray())
                component.GetType()
                    .GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                    ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class IL2CPPChainloader : Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
    }
}
