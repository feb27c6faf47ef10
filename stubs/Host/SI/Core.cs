// Stand-in for the game's core types (SI.Core): its subsystems, panels, identifier sets, and the data
// tree's values and records. A value holds what it was created with; a record holds values by field id,
// and field names come from the property identifier set, which a runner or test fills.
using System.Globalization;
using System.Runtime.CompilerServices;
using FM.GamePlugin;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Interop;

namespace SI.Core
{
    // The game creates each subsystem once; here the first Get creates it, and Reset starts a new game.
    public static class GameSubsystems
    {
        static readonly Dictionary<Type, Il2CppObjectBase> subsystems = new();

        public static T Get<T>() where T : Il2CppObjectBase, new() =>
            (T)(subsystems.TryGetValue(typeof(T), out var made) ? made : subsystems[typeof(T)] = new T());

        public static void Reset() => subsystems.Clear();
    }

    public class ManualSingleton<T> where T : class
    {
        public static T Instance { get; set; }

        public static bool Exists() => Instance is not null;
    }

    public abstract class IdentifierSet<TSet, TID, TInfo> : Il2CppSystem.Object
        where TSet : IdentifierSet<TSet, TID, TInfo>, new()
    {
        public static TSet Instance { get; } = new();
    }

    public class PanelID : UnityEngine.Object { }

    public class Panel : Il2CppSystem.Object
    {
        public Panel(PanelID id) => ID = id;

        public PanelID ID { get; }

        public class TransitionCompleteCallback : Il2CppSystem.Delegate { }
    }

    // Opening a panel makes it ready at once, and closing the top one uncovers the one below it.
    public class PanelManager : Il2CppSystem.Object
    {
        readonly List<Panel> open = new();

        public PanelReadyDelegate OnPanelReady { get; set; }
        public PanelClosedDelegate OnPanelClosed { get; set; }
        public NewHighestPanelAfterClosingDelegate OnNewHighestPanelAfterClosing { get; set; }

        // Never inlined, so a Harmony prefix on it runs for every caller, as on the game's own method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(PanelID id, string name, TypedValue data, Panel.TransitionCompleteCallback onComplete,
            string transition, RebindMethod rebind)
        {
            var panel = new Panel(id);
            open.Add(panel);
            OnPanelReady?.DynamicInvoke(panel);
            onComplete?.DynamicInvoke();
        }

        public void Close(PanelID id)
        {
            int at = open.FindLastIndex(panel => panel.ID == id);
            if (at < 0) return;
            open.RemoveAt(at);
            OnPanelClosed?.DynamicInvoke(id, (uint)at);
            if (at == open.Count && open.Count > 0) OnNewHighestPanelAfterClosing?.DynamicInvoke(open[^1]);
        }

        public class PanelReadyDelegate : Il2CppSystem.Delegate
        {
            public static implicit operator PanelReadyDelegate(Action<Panel> action) =>
                DelegateSupport.ConvertDelegate<PanelReadyDelegate>(action);

            public static PanelReadyDelegate operator +(PanelReadyDelegate first, PanelReadyDelegate second) =>
                Combined(first, second);
        }

        public class PanelClosedDelegate : Il2CppSystem.Delegate
        {
            public static implicit operator PanelClosedDelegate(Action<PanelID, uint> action) =>
                DelegateSupport.ConvertDelegate<PanelClosedDelegate>(action);

            public static PanelClosedDelegate operator +(PanelClosedDelegate first, PanelClosedDelegate second) =>
                Combined(first, second);
        }

        public class NewHighestPanelAfterClosingDelegate : Il2CppSystem.Delegate
        {
            public static implicit operator NewHighestPanelAfterClosingDelegate(Action<Panel> action) =>
                DelegateSupport.ConvertDelegate<NewHighestPanelAfterClosingDelegate>(action);

            public static NewHighestPanelAfterClosingDelegate operator +(NewHighestPanelAfterClosingDelegate first,
                NewHighestPanelAfterClosingDelegate second) => Combined(first, second);
        }
    }

    // The game's resource folders; m_localPaths is read by reflection, as the game keeps it private.
    public class ResourcesSubsystem : UnityEngine.Object
    {
        public Il2CppSystem.Collections.Generic.List<LocalPath> m_localPaths { get; } = new();

        public class LocalPath
        {
            public LocalPath(string path) => Path = path;

            public string Path { get; }
        }
    }

    public class Record : Il2CppSystem.Object
    {
        readonly Dictionary<uint, TypedValue> fields = new();

        public TypedValue this[uint field]
        {
            get => fields.TryGetValue(field, out var value) ? value : null;
            set => fields[field] = value;
        }

        // The field named so by the property identifier set, or by its number where it has no name;
        // else the id of that name, for a field still to be set.
        internal uint? IdOf(string name)
        {
            foreach (var id in fields.Keys)
                if (string.Equals(PropertyIdentifierSet.Instance.GetInfo(new PropertyID(id))?.Name ?? id.ToString(), name,
                        StringComparison.OrdinalIgnoreCase))
                    return id;
            return PropertyIdentifierSet.Instance.IdOf(name);
        }

        public IEnumerator<Il2CppSystem.Collections.Generic.KeyValuePair<uint, TypedValue>> GetEnumerator() =>
            fields.Select(pair => new Il2CppSystem.Collections.Generic.KeyValuePair<uint, TypedValue>(pair.Key, pair.Value))
                .ToList().GetEnumerator();
    }

    // A field whose value is another in each context it is read in, as a tactic's slot fields are one
    // for each team selection index and possession held beside the tactic: the value for each value of
    // the context field, which may itself depend on another.
    public class PerContext : Il2CppSystem.Object
    {
        public PerContext(string context, Dictionary<string, TypedValue> values) => (Context, Values) = (context, values);

        public string Context { get; }

        public Dictionary<string, TypedValue> Values { get; }

        public override string ToString() => $"one for each {Context}: {string.Join(", ", Values.Keys)}";
    }

    public class TypedValue : Il2CppSystem.Object
    {
        readonly object value;

        TypedValue(object value) => this.value = value;

        public static TypedValue Create(bool value) => new(value);
        public static TypedValue Create(int value) => new(value);
        public static TypedValue Create(string value) => new(value);
        public static TypedValue Create(GameDate value) => new(value);
        public static TypedValue Create(DynamicNumber value) => new(value);
        public static TypedValue Create(NullReference value) => new(value);
        public static TypedValue Create(Record value) => new(value);
        public static TypedValue Create(SmallMessage value) => new(value);
        public static TypedValue Create(Il2CppSystem.Collections.Generic.List<TypedValue> value) => new(value);

        public static TypedValue Create(InteropReference value) => new(value);

        public static TypedValue Create(PerContext value) => new(value);

        public static TypedValue CreateCopyFrom(TypedValue other) => new(other.value);

        public bool IsNull => value is null or NullReference;

        public Il2CppSystem.Object Get() => value as Il2CppSystem.Object;

        public string AsString() => value switch
        {
            null or NullReference => null,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        // The fields of a record, or of the game object a reference leads to.
        Record Fields => value as Record ?? (value as InteropReference)?.Fields;

        // The field or element one step below: a list takes an index, a record or reference a field name.
        internal TypedValue Child(string step) => value is Il2CppSystem.Collections.Generic.List<TypedValue> list
            ? int.TryParse(step, out var index) && index >= 0 && index < list.Count ? list[index] : null
            : Fields is { } record && record.IdOf(step) is { } id ? record[id] : null;

        internal bool Has(string field) => Fields is { } record && record.IdOf(field) is { } id && record[id] != null;

        // The same value: equal for plain values, the same object for records, references and lists.
        internal bool SameAs(TypedValue other) => other != null && Equals(value, other.value);

        // Sets the field at a relative path such as ".Name" inside this value's record, and the data
        // tree's bindings hear of it.
        public void SetTypedValue(string path, TypedValue field)
        {
            var steps = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var owner = steps[..^1].Aggregate(this, (at, step) => at?.Child(step));
            if (owner?.Fields is not { } record || record.IdOf(steps[^1]) is not { } id)
                throw new ArgumentException($"no field at {path}");
            record[id] = field;
            GameSubsystems.Get<BindingSubsystem>().Changed();
        }
    }
}
