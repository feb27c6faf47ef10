// Stand-in for UI Toolkit's built-in controls (text, label, image, scroll view and its parts, the
// template a UXML asset gives), style sheets, the events that callbacks receive, and the painter that
// generateVisualContent draws with. No renderer is rebuilt: the painter takes the calls and draws nothing.
namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "")
        {
            this.text = text;
            AddToClassList("unity-label");
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public enum ScrollerVisibility { Auto, AlwaysVisible }

    // Its children go into its content; its scroller sits beside the content.
    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new();

        public ScrollView()
        {
            hierarchy.Add(content);
            hierarchy.Add(verticalScroller);
        }

        internal override VisualElement contentContainer => content;

        public Scroller verticalScroller { get; } = new();
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public class Scroller : VisualElement
    {
        public Scroller()
        {
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
        }

        public RepeatButton lowButton { get; } = new();
        public RepeatButton highButton { get; } = new();
        public Slider slider { get; } = new();
    }

    public class RepeatButton : VisualElement { }

    // A slider is drawn as a tracker with a dragger on it.
    public class Slider : VisualElement
    {
        public Slider()
        {
            var tracker = new VisualElement();
            tracker.AddToClassList("unity-base-slider__tracker");
            var dragger = new VisualElement();
            dragger.AddToClassList("unity-base-slider__dragger");
            hierarchy.Add(tracker);
            hierarchy.Add(dragger);
        }
    }

    public class TemplateContainer : VisualElement { }

    // A UXML asset; the stand-in's assets hold no elements, so an instance is an empty container.
    public class VisualTreeAsset : Object
    {
        public TemplateContainer Instantiate() => new();
    }

    public class StyleSheet : Object { }

    public abstract class EventBase
    {
        internal bool stopped;

        internal virtual bool bubbles => true;

        // The callbacks of the elements after this one on the event's path are not called.
        public void StopPropagation() => stopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    // Position in panel pixels; button 0 is the left mouse button, 1 the right.
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; set; }
        public int button { get; set; }
    }

    public class ClickEvent : PointerEventBase<ClickEvent> { }
    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
    }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
    }

    public class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool bubbles => false;
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new();
    }

    public enum LineCap { Round = 1 }
    public enum LineJoin { Round = 1 }

    // Takes the drawing calls and draws nothing: the stand-in has no renderer.
    public class Painter2D
    {
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 point) { }
        public void LineTo(Vector2 point) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill() { }
    }
}
