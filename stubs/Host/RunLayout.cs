// Stand-in for UI Toolkit's layout pass, for the runner: a plain flow, not a flex engine. The world's
// own elements keep the rectangles the world gives them (Fix); every other element is given one once
// a frame: its style's size where set, else what its text or its children need; children follow one
// another down a column or along a row, inside the parent's padding and their own margins, grow into
// the room left or give up what is too much, and sit at the start, centre or end of the cross axis,
// or stretch across it.
namespace UnityEngine.UIElements
{
    public static class RunLayout
    {
        static readonly HashSet<VisualElement> fixedOnes = new();

        // An element whose rectangle the world gives; the flow leaves it where it is.
        public static void Fix(VisualElement element, Rect rect)
        {
            fixedOnes.Add(element);
            element.Place(rect);
        }

        public static void Lay(VisualElement root) => Arrange(root, new Dictionary<VisualElement, Vector2>());

        static bool InFlow(VisualElement e) =>
            e.resolvedStyle.display != DisplayStyle.None && e.style.position.value != Position.Absolute;

        static bool IsRow(VisualElement e) => e.style.flexDirection.value == FlexDirection.Row;

        static IEnumerable<VisualElement> Children(VisualElement e)
        {
            for (int i = 0; i < e.hierarchy.childCount; i++) yield return e.hierarchy.ElementAt(i);
        }

        static float Px(StyleLength length, float outer) => length.Of(outer) ?? 0f;

        static Vector2 Size(Rect rect) => new(rect.width, rect.height);

        // The size an element asks for: its style's where set, else its content's.
        static Vector2 Measure(VisualElement e, Vector2 outer, Dictionary<VisualElement, Vector2> known)
        {
            var s = e.style;
            float? width = s.width.Of(outer.x), height = s.height.Of(outer.y);
            var content = width == null || height == null ? Content(e, known) : Vector2.zero;
            return new(Math.Max(width ?? content.x, s.minWidth.Of(outer.x) ?? 0f), Math.Max(height ?? content.y, s.minHeight.Of(outer.y) ?? 0f));
        }

        // What the element's text or its children need, with its padding.
        static Vector2 Content(VisualElement e, Dictionary<VisualElement, Vector2> known)
        {
            if (known.TryGetValue(e, out var size)) return size;
            var s = e.style;
            float w = 0f, h = 0f;
            if (e is TextElement { text: { Length: > 0 } text })
            {
                float font = s.fontSize.Of(0f) ?? 14f;
                w = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Length * font * 0.55f;
                h = font * 1.3f;
            }
            bool row = IsRow(e);
            foreach (var child in Children(e).Where(InFlow))
            {
                var c = fixedOnes.Contains(child) ? Size(child.layout) : Measure(child, Vector2.zero, known);
                float cw = c.x + Px(child.style.marginLeft, 0f) + Px(child.style.marginRight, 0f);
                float ch = c.y + Px(child.style.marginTop, 0f) + Px(child.style.marginBottom, 0f);
                w = row ? w + cw : Math.Max(w, cw);
                h = row ? Math.Max(h, ch) : h + ch;
            }
            return known[e] = new(w + Px(s.paddingLeft, 0f) + Px(s.paddingRight, 0f), h + Px(s.paddingTop, 0f) + Px(s.paddingBottom, 0f));
        }

        // Places the element's children inside its layout, then theirs.
        static void Arrange(VisualElement e, Dictionary<VisualElement, Vector2> known)
        {
            var box = e.layout;
            var s = e.style;
            float left = Px(s.paddingLeft, box.width), top = Px(s.paddingTop, box.height);
            var inner = new Vector2(box.width - left - Px(s.paddingRight, box.width), box.height - top - Px(s.paddingBottom, box.height));
            bool row = IsRow(e);
            float Main(Vector2 v) => row ? v.x : v.y;
            float Cross(Vector2 v) => row ? v.y : v.x;

            var flow = Children(e).Where(InFlow).ToList();
            var sizes = flow.Select(c => fixedOnes.Contains(c) ? Size(c.layout) : Measure(c, inner, known)).ToList();
            float Before(VisualElement c) => row ? Px(c.style.marginLeft, inner.x) : Px(c.style.marginTop, inner.y);
            float After(VisualElement c) => row ? Px(c.style.marginRight, inner.x) : Px(c.style.marginBottom, inner.y);
            float used = flow.Select((c, i) => Before(c) + Main(sizes[i]) + After(c)).Sum();
            float room = Math.Max(0f, Main(inner) - used);
            float grow = flow.Where(c => !fixedOnes.Contains(c)).Sum(c => Math.Max(0f, c.style.flexGrow.value));
            // Too little room: each child gives up its share, by its shrink (1 unless set) and its size.
            float Shrink(VisualElement c) => fixedOnes.Contains(c) ? 0f : c.style.flexShrink.keyword == StyleKeyword.Undefined ? c.style.flexShrink.value : 1f;
            float over = used - Main(inner);
            float weights = flow.Select((c, i) => Shrink(c) * Main(sizes[i])).Sum();
            float cursor = grow > 0f ? 0f : s.justifyContent.value switch
            {
                Justify.Center => room / 2f,
                Justify.FlexEnd => room,
                _ => 0f,
            };

            for (int i = 0; i < flow.Count; i++)
            {
                var child = flow[i];
                if (fixedOnes.Contains(child))
                {
                    cursor = Math.Max(cursor, row ? child.layout.xMax - left : child.layout.yMax - top);
                    continue;
                }
                float main = Main(sizes[i]) + (grow > 0f ? room * Math.Max(0f, child.style.flexGrow.value) / grow : 0f);
                if (over > 0f && weights > 0f) main = Math.Max(0f, main - over * Shrink(child) * Main(sizes[i]) / weights);
                float cross = Cross(sizes[i]);
                float crossBefore = row ? Px(child.style.marginTop, inner.y) : Px(child.style.marginLeft, inner.x);
                float crossAfter = row ? Px(child.style.marginBottom, inner.y) : Px(child.style.marginRight, inner.x);
                float crossRoom = Cross(inner) - crossBefore - crossAfter;
                var align = child.style.alignSelf.value != 0 ? child.style.alignSelf.value : s.alignItems.value;
                bool crossSet = (row ? child.style.height : child.style.width).Of(Cross(inner)) != null;
                if ((align == 0 || align == Align.Stretch) && !crossSet) cross = crossRoom;
                float at = crossBefore + align switch
                {
                    Align.Center => (crossRoom - cross) / 2f,
                    Align.FlexEnd => crossRoom - cross,
                    _ => 0f,
                };
                cursor += Before(child);
                child.Place(row ? new Rect(left + cursor, top + at, main, cross) : new Rect(left + at, top + cursor, cross, main));
                cursor += main + After(child);
            }

            foreach (var child in Children(e))
            {
                if (child.resolvedStyle.display == DisplayStyle.None) continue;
                if (!fixedOnes.Contains(child) && !InFlow(child))
                {
                    var size = Measure(child, new Vector2(box.width, box.height), known);
                    child.Place(new Rect(0f, 0f, size.x, size.y));
                }
                Arrange(child, known);
            }
        }
    }
}
