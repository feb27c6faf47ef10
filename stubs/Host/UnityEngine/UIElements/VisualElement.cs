// Stand-in for UI Toolkit's element tree: VisualElement with its children, classes, inline style and
// callbacks; the panel a tree is shown on, and the document that holds a panel's root. There is no
// flex layout engine: an element's layout is its own left/top/right/bottom/width/height where its
// style sets them, else the rectangle a runner gives it with Place, inside its parent's layout.
// The runner (or a test) dispatches events, and once a frame calls its panels' Update; it calls
// Repaint when it prints the screen.
namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public class EventCallback<TEventType> : Il2CppSystem.Delegate { }

    public class CallbackEventHandler : Il2CppSystem.Object
    {
        record Registered(System.Type Type, Il2CppSystem.Delegate Callback, TrickleDown Phase, Action<EventBase> Call);

        readonly List<Registered> callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks.Any(c => c.Callback == callback && c.Phase == useTrickleDown)) return;
            callbacks.Add(new(typeof(TEventType), callback, useTrickleDown, e => Call(callback, (TEventType)e)));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() =>
            callbacks.RemoveAll(c => c.Callback == callback && c.Phase == useTrickleDown);

        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var registered in callbacks.ToArray())
                if (registered.Phase == phase && registered.Type == evt.GetType())
                    registered.Call(evt);
        }

        internal static void Call<T>(Il2CppSystem.Delegate callback, T argument)
        {
            if (callback.Managed is Action<T> action) action(argument);
            else callback.DynamicInvoke(argument);
        }
    }

    public class VisualElement : CallbackEventHandler
    {
        readonly List<VisualElement> children = new();
        readonly List<string> classes = new();
        readonly List<StyleSheet> sheets = new();
        VisualElement parent;
        IPanel ownPanel;
        Rect given;
        Rect? laidOut;
        bool enabledSelf = true;

        public VisualElement()
        {
            style = new IStyle();
            resolvedStyle = new IResolvedStyle(this);
        }

        internal VisualElement(IPanel panel) : this() => ownPanel = panel;

        public string name { get; set; } = "";
        public string tooltip { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle { get; }
        public Il2CppSystem.Action<MeshGenerationContext> generateVisualContent { get; set; }
        public Hierarchy hierarchy => new(this);
        public VisualElementStyleSheetSet styleSheets => new(sheets);
        public bool visible => resolvedStyle.visibility == Visibility.Visible;

        // The element that Add, Insert, Remove and Clear act on; a ScrollView's is its content.
        internal virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.ownPanel;
            }
        }

        public bool enabledInHierarchy => enabledSelf && (parent?.enabledInHierarchy ?? true);

        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement child) => contentContainer.InsertChild(contentContainer.children.Count, child);

        public void Insert(int index, VisualElement child) => contentContainer.InsertChild(index, child);

        public void Remove(VisualElement child)
        {
            if (child?.parent != contentContainer) throw new ArgumentException("not a child of this element");
            child.RemoveFromHierarchy();
        }

        public void Clear()
        {
            foreach (var child in contentContainer.children.ToArray()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        void InsertChild(int index, VisualElement child)
        {
            var before = child.panel;
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.parent = this;
            if (child.panel != null && child.panel != before)
                foreach (var e in child.Descendants()) e.Dispatch(new AttachToPanelEvent());
        }

        // This element, then its descendants, each parent before its children, in child order.
        internal IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (var child in children.ToArray())
                foreach (var e in child.Descendants())
                    yield return e;
        }

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void ClearClassList() => classes.Clear();

        public bool ClassListContains(string className) => classes.Contains(className);

        public Il2CppSystem.Collections.Generic.IEnumerable<string> GetClasses()
        {
            var list = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var c in classes) list.Add(c);
            return list;
        }

        // The stand-in repaints every element whenever the runner prints, so there is nothing to mark.
        public void MarkDirtyRepaint() { }

        // The runner gives the element the rectangle the world places it at, inside its parent.
        public void Place(Rect rect) => given = rect;

        public Rect layout => LayoutIn(parent?.layout ?? default);

        public Rect worldBound => World(parent?.worldBound.position ?? Vector2.zero, layout);

        public Rect contentRect => new(0f, 0f, layout.width, layout.height);

        Rect LayoutIn(Rect outer)
        {
            var (x, width) = Axis(style.left, style.right, style.width, outer.width, given.x, given.width);
            var (y, height) = Axis(style.top, style.bottom, style.height, outer.height, given.y, given.height);
            return new(x, y, width, height);
        }

        // A side's start and size: each from the style where set, else from the other side and the
        // size, else from the given rectangle.
        static (float, float) Axis(StyleLength start, StyleLength end, StyleLength size, float outer, float givenStart, float givenSize)
        {
            float? from = start.Of(outer), to = end.Of(outer);
            float length = size.Of(outer) ?? (from != null && to != null ? outer - from.Value - to.Value : givenSize);
            return (from ?? (to != null ? outer - to.Value - length : givenStart), length);
        }

        Rect World(Vector2 origin, Rect box)
        {
            var offset = Offset(box);
            return new(origin.x + box.x + offset.x, origin.y + box.y + offset.y, box.width, box.height);
        }

        // The style's translate in pixels; a percentage is of the element's own size.
        internal Vector2 Offset(Rect box) => new(style.translate.value.x.Of(box.width), style.translate.value.y.Of(box.height));

        // The topmost shown element under the point that takes the pointer: later children lie on top.
        internal VisualElement Pick(Vector2 point, Vector2 origin, Rect outer)
        {
            if (resolvedStyle.display == DisplayStyle.None) return null;
            var box = LayoutIn(outer);
            var world = World(origin, box);
            for (int i = children.Count - 1; i >= 0; i--)
                if (children[i].Pick(point, world.position, box) is { } hit) return hit;
            return pickingMode == PickingMode.Position && visible && world.Contains(point) ? this : null;
        }

        // Sends a geometry-changed event when the layout differs from the one seen last time.
        internal void CheckGeometry()
        {
            var now = layout;
            if (laidOut.Equals(now)) return;
            laidOut = now;
            Dispatch(new GeometryChangedEvent());
        }

        // Calls the callbacks for the event: those registered to trickle down, from the root to this
        // element, then the others from this element up to the root, if the event bubbles.
        public void Dispatch(EventBase evt)
        {
            evt.stopped = false;
            var path = new List<VisualElement>();
            for (var e = this; e != null && (path.Count == 0 || evt.bubbles); e = e.parent) path.Add(e);
            for (int i = path.Count - 1; i >= 0 && !evt.stopped; i--) path[i].Invoke(evt, TrickleDown.TrickleDown);
            for (int i = 0; i < path.Count && !evt.stopped; i++) path[i].Invoke(evt, TrickleDown.NoTrickleDown);
        }

        public struct Hierarchy
        {
            readonly VisualElement owner;

            internal Hierarchy(VisualElement owner) => this.owner = owner;

            public VisualElement parent => owner.parent;
            public int childCount => owner.children.Count;
            public VisualElement ElementAt(int index) => owner.children[index];
            public void Add(VisualElement child) => owner.InsertChild(owner.children.Count, child);
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets;

        internal VisualElementStyleSheetSet(List<StyleSheet> sheets) => this.sheets = sheets;

        public int count => sheets.Count;
        public StyleSheet this[int index] => sheets[index];

        public void Add(StyleSheet sheet)
        {
            if (!sheets.Contains(sheet)) sheets.Add(sheet);
        }
    }

    // The panel a tree of elements is shown on, in panel pixels.
    public class IPanel
    {
        public IPanel() => visualTree = new VisualElement(this);

        public VisualElement visualTree { get; }

        public VisualElement Pick(Vector2 point) => visualTree.Pick(point, Vector2.zero, default);

        // Called by the runner once a frame, after the updates.
        public void Update()
        {
            foreach (var e in visualTree.Descendants()) e.CheckGeometry();
        }

        // Called by the runner when it prints the screen: each shown element draws its own content.
        public void Repaint()
        {
            var context = new MeshGenerationContext();
            foreach (var e in visualTree.Descendants().Where(e => e.generateVisualContent != null && e.resolvedStyle.display != DisplayStyle.None))
                CallbackEventHandler.Call(e.generateVisualContent, context);
        }
    }

    // A document: its root element hangs in a panel's tree, on a panel of its own unless one is given.
    public class UIDocument : MonoBehaviour
    {
        public UIDocument(IPanel panel = null) : base(IntPtr.Zero)
        {
            rootVisualElement = new VisualElement();
            rootVisualElement.AddToClassList("unity-ui-document__root");
            (panel ?? new IPanel()).visualTree.Add(rootVisualElement);
        }

        public VisualElement rootVisualElement { get; }
    }

    public static class RuntimePanelUtils
    {
        // Panel pixels are screen pixels (with y from the top) in the stand-in.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement element, Vector2 world) => world - element.worldBound.position;
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement root, string name = null, string className = null) =>
            root.Query(name, className).First();

        public static T Q<T>(this VisualElement root, string name = null, string className = null) where T : VisualElement =>
            root.Query(name, className).Matches().OfType<T>().FirstOrDefault();

        public static UQueryBuilder<VisualElement> Query(this VisualElement root, string name = null, string className = null) =>
            new(root, name, className);
    }

    // The elements of a tree, the root included, that have the name and the class when those are given.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        internal IEnumerable<T> Matches()
        {
            var (name, className) = (this.name, this.className);
            return root.Descendants().OfType<T>()
                .Where(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className)));
        }

        internal T First() => Matches().FirstOrDefault();

        public Il2CppSystem.Collections.Generic.List<T> ToList()
        {
            var list = new Il2CppSystem.Collections.Generic.List<T>();
            foreach (var e in Matches()) list.Add(e);
            return list;
        }
    }
}

// Imported by one file that uses nothing from it.
namespace UnityEngine.UIElements.Experimental
{
    internal static class Placeholder { }
}
