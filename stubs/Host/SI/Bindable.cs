// Stand-in for the game's bindable data tree (SI.Bindable and its Reference namespaces). Plain for now:
// named values a runner or test sets at the root, paths that resolve field by field through records
// and lists below a root or an owner value, and requests that call back with the value found.
using Il2CppInterop.Runtime;
using SI.Core;

namespace SI.Bindable
{
    public enum RebindMethod { None }

    public class Bindings : Il2CppSystem.Object
    {
        readonly Dictionary<string, TypedValue> roots = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, (TypedValue Owner, string Path, List<ValueChangedCallback> Callbacks)> nodes = new();
        ulong lastKey;

        public struct Key
        {
            public ulong m_key;

            public Key(ulong key) => m_key = key;
        }

        public class ValueChangedCallback : Il2CppSystem.Delegate
        {
            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> action) =>
                DelegateSupport.ConvertDelegate<ValueChangedCallback>(action);
        }

        // A named value at the top of the tree, as the game's own data stands there.
        public void SetRoot(string name, TypedValue value) => roots[name] = value;

        // The value at a path below the owner, or below the root whose name starts the path.
        public TypedValue Resolve(TypedValue owner, string path)
        {
            var steps = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            int taken = 0;
            if (owner == null)
                for (int count = steps.Length; count > 0 && owner == null; count--)
                    if (roots.TryGetValue(string.Join('.', steps[..count]), out owner)) taken = count;
            var value = steps[taken..].Aggregate(owner, (at, step) => at?.Child(step));
            if (value == null) return null;
            var found = TypedValue.CreateCopyFrom(value);
            found.Path = path;
            return found;
        }

        internal ulong[] NodeKeys => nodes.Keys.ToArray();

        internal bool Holds(string path) => nodes.Values.Any(node => node.Owner == null && node.Path == path);

        internal Key Node(TypedValue owner, string path, ValueChangedCallback callback)
        {
            var key = new Key(++lastKey);
            nodes[key.m_key] = (owner, path, callback == null ? new() : new() { callback });
            return key;
        }

        // The owner keeps the request alive in the game; here the request lives until it is removed.
        public Key Request(TypedValue owner, string path, UnityEngine.GameObject keeper, ValueChangedCallback callback)
        {
            var key = Node(owner, path, callback);
            if (Get(ref key) is { } value) callback?.DynamicInvoke(key, value);
            return key;
        }

        public TypedValue Get(ref Key key) =>
            nodes.TryGetValue(key.m_key, out var node) ? Resolve(node.Owner, node.Path) : null;

        public void Remove(ref Key key) => nodes.Remove(key.m_key);

        public void Unbind(ref Key key, ValueChangedCallback callback)
        {
            if (nodes.TryGetValue(key.m_key, out var node)) node.Callbacks.Remove(callback);
        }
    }

    public class BindingSubsystem : Bindings { }
}

namespace SI.Bindable.Reference
{
    public static class ChainLink
    {
        // The nodes the data tree holds now, so that a later look can tell which ones a lookup made.
        public static ulong[] PeekFirstNodes() => GameSubsystems.Get<BindingSubsystem>().NodeKeys;
    }
}

namespace SI.Bindable.Reference.Core
{
    public struct PropertyID
    {
        public PropertyID(uint id) => Id = id;

        internal uint Id { get; }
    }

    public class PropertyIDInfo
    {
        public PropertyIDInfo(string name) => Name = name;

        public string Name { get; }
    }

    // The names of the data tree's field ids; the game ships them, a runner or test adds them.
    public class PropertyIdentifierSet : IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>
    {
        readonly Dictionary<uint, PropertyIDInfo> names = new();

        public void Add(uint id, string name) => names[id] = new PropertyIDInfo(name);

        public PropertyIDInfo GetInfo(PropertyID id) => names.TryGetValue(id.Id, out var info) ? info : null;

        public uint? IdOf(string name)
        {
            foreach (var (id, info) in names)
                if (string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase)) return id;
            return null;
        }
    }
}
