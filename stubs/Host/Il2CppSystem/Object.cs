// Stand-in for Il2CppSystem.Object and Il2CppSystem.Type: the game runtime's object root, and a type's name.
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type
    {
        readonly System.Type type;
        public Type(System.Type type) => this.type = type;
        public string Name => type.Name;
        public string FullName => type.FullName;
    }
}

namespace Il2CppSystem
{
    // Stand-in for an Il2Cpp delegate: it wraps the managed delegate that DelegateSupport.ConvertDelegate
    // or an implicit conversion hands it. Every game and UI Toolkit delegate type derives from it.
    public class Delegate : Object
    {
        public System.Delegate Managed { get; set; }

        public object DynamicInvoke(params object[] args) => Managed?.DynamicInvoke(args);

        // What a delegate type's + operator gives: one delegate calling both in turn.
        protected static T Combined<T>(T first, T second) where T : Delegate, new() =>
            new T { Managed = System.Delegate.Combine(first?.Managed, second?.Managed) };
    }

    public class Action<T> : Delegate { }
}
