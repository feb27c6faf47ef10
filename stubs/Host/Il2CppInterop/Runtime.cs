// Stand-in for Il2CppInterop's runtime helpers: delegate conversion, object pointers, type lookup and
// class injection. The stand-in has no native runtime: a converted delegate wraps the managed one, a
// pointer is the object's own number, a type is its name, and injection records the type.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppSystem.Delegate, new() =>
            @delegate == null ? null : new TIl2Cpp { Managed = @delegate };
    }

    public static partial class IL2CPP
    {
        public static nint Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) =>
            Remember(obj ?? throw new NullReferenceException("The object is null"));
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));

        public static bool IsRegistered(Type type) => registered.Contains(type);
    }
}
