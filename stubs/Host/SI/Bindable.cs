// Stand-in for the game's bindable data tree (SI.Bindable and its Reference namespace): named values a
// runner or test sets at the root, values held under a name of their own, and paths that resolve field
// by field through records, references and lists below a root, a held value, a node or an owner, where a
// value that is one for each context is the one for the context held beside the root read from. Each
// binding calls back with the value it finds and again whenever a change in the tree changes it. The
// game reaches Bind and Set through their native method pointers; here the pointer fields lead to
// managed methods that read their arguments as the native side lays them out.
using Il2CppInterop.Runtime;
using SI.Core;

namespace SI.Bindable
{
    public enum RebindMethod { None }

    public unsafe class Bindings : Il2CppSystem.Object
    {
        static readonly nint NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.NativeMethod((self, args) => IL2CPP.Box(Of(self).Bind(0, IL2CPP.Text(args[0]), Callback(args[1])).m_key));
        static readonly nint NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.NativeMethod((self, args) => IL2CPP.Box(Of(self).Bind(*(ulong*)args[0], IL2CPP.Text(args[1]), Callback(args[2])).m_key));
        static readonly nint NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0 =
            IL2CPP.NativeMethod((self, args) => IL2CPP.Box(Of(self).Set(IL2CPP.Text(args[0]), IL2CPP.ObjectOf<TypedValue>((nint)args[1])).m_key));

        static Bindings Of(nint self) => IL2CPP.ObjectOf<Bindings>(self);
        static ValueChangedCallback Callback(void* pointer) => IL2CPP.ObjectOf<ValueChangedCallback>((nint)pointer);

        readonly Dictionary<string, TypedValue> roots = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<ulong, Node> nodes = new();
        ulong lastKey;
        bool refreshing, changedAgain;

        // A binding, request or held value: what it resolves from, and what it last told its callbacks.
        class Node
        {
            public ulong Root;
            public TypedValue Owner;
            public string Path;
            public TypedValue Held;
            public readonly List<ValueChangedCallback> Callbacks = new();
            public TypedValue Told;
        }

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
        public void SetRoot(string name, TypedValue value)
        {
            roots[name] = value;
            Changed();
        }

        // The value at a path below the owner, or below the root or held value whose name starts the path.
        public TypedValue Resolve(TypedValue owner, string path)
        {
            string rest = path;
            if (owner == null)
                for (int end = path.Length; end > 0 && owner == null; end = path.LastIndexOf('.', end - 1))
                    if (roots.TryGetValue(path[..end], out owner)) rest = path[end..];
            var steps = rest.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // A field the held value lacks is the game's context: the first step may be found on the
            // values held beside it, as the human's training calendar is that of the team held with it.
            var beside = path[..(path.Length - rest.Length)];
            beside = beside[..(beside.LastIndexOf('.') + 1)];
            if (beside.Length > 0 && steps.Length > 0 && owner?.Child(steps[0]) == null)
                owner = roots.Where(r => r.Key.StartsWith(beside) && r.Key.IndexOf('.', beside.Length) < 0)
                    .Select(r => r.Value).FirstOrDefault(r => r.Child(steps[0]) != null) ?? owner;
            var value = steps.Aggregate(owner, (at, step) => InContext(at?.Child(step), beside));
            return value == null ? null : TypedValue.CreateCopyFrom(value);
        }

        // A value that is one for each context is the one for the context held beside the path's root.
        TypedValue InContext(TypedValue value, string beside)
        {
            while (value?.Get() is PerContext each && beside.Length > 0 && roots.TryGetValue(beside + each.Context, out var held))
                value = held.AsString() is { } key ? each.Values.GetValueOrDefault(key) : null;
            return value;
        }

        Key Add(Node node)
        {
            var key = new Key(++lastKey);
            nodes[key.m_key] = node;
            return key;
        }

        // Binds a path below a node's value, or from the top of the tree when root is 0.
        Key Bind(ulong root, string path, ValueChangedCallback callback) =>
            Watch(new Node { Root = root, Path = path }, callback);

        // A node that calls back with its value now, and again whenever it changes.
        Key Watch(Node node, ValueChangedCallback callback)
        {
            node.Callbacks.Add(callback);
            var key = Add(node);
            Tell(key.m_key, node);
            return key;
        }

        // A path inside a value already in the tree sets that field; any other path holds the value
        // under its own name until the node is removed.
        Key Set(string path, TypedValue value)
        {
            int dot = path.LastIndexOf('.');
            if (dot > 0 && Resolve(null, path[..dot]) is { } owner && owner.Has(path[(dot + 1)..]))
                owner.SetTypedValue(path[dot..], value);
            else
                roots[path] = value;
            var key = Add(new Node { Path = path, Held = roots.GetValueOrDefault(path) });
            Changed();
            return key;
        }

        // The owner keeps the request alive in the game; here the request lives until it is removed.
        public Key Request(TypedValue owner, string path, UnityEngine.GameObject keeper, ValueChangedCallback callback) =>
            Watch(new Node { Owner = owner, Path = path }, callback);

        public TypedValue Get(ref Key key) => nodes.TryGetValue(key.m_key, out var node) ? ValueOf(node) : null;

        TypedValue ValueOf(Node node) =>
            node.Root == 0 ? Resolve(node.Owner, node.Path)
            : nodes.TryGetValue(node.Root, out var root) && ValueOf(root) is { } under ? Resolve(under, node.Path) : null;

        // A held value goes with its node, unless it has been held again since.
        public void Remove(ref Key key)
        {
            if (!nodes.Remove(key.m_key, out var node)) return;
            if (node.Held != null && roots.TryGetValue(node.Path, out var held) && held == node.Held)
            {
                roots.Remove(node.Path);
                Changed();
            }
        }

        // A binding whose last callback goes is let go.
        public void Unbind(ref Key key, ValueChangedCallback callback)
        {
            if (nodes.TryGetValue(key.m_key, out var node) && node.Callbacks.Remove(callback) && node.Callbacks.Count == 0)
                nodes.Remove(key.m_key);
        }

        // Something in the tree changed: every binding whose value is now another is called back.
        // A change made from inside a callback is taken up once the current round is done.
        public void Changed()
        {
            if (refreshing)
            {
                changedAgain = true;
                return;
            }
            refreshing = true;
            try
            {
                do
                {
                    changedAgain = false;
                    foreach (var key in nodes.Keys.ToList())
                        if (nodes.TryGetValue(key, out var node) && node.Callbacks.Count > 0)
                            Tell(key, node);
                } while (changedAgain);
            }
            finally { refreshing = false; }
        }

        void Tell(ulong key, Node node)
        {
            var value = ValueOf(node);
            if (value == null || value.SameAs(node.Told)) return;
            node.Told = value;
            foreach (var callback in node.Callbacks.ToList())
                callback.DynamicInvoke(new Key(key), value);
        }
    }

    public class BindingSubsystem : Bindings { }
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
