// Stand-in for UI Toolkit's inline styles: the style values that an element's style takes and reads
// back, and the resolved style worked out from them. There are no style sheets to apply, so a value
// that is not set resolves to its plain default (0, clear, the first enum value, full opacity),
// and a size or position comes from the element's layout.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds the value types that an element's inline style stores, plus two views over them.
    /// IStyle keeps each property in a dictionary keyed by the property's own name, which the
    /// caller-member-name attribute supplies, and IResolvedStyle reads those stored values back
    /// through its element. A length keeps its unit until the element's layout asks for pixels;
    /// then Of turns a percentage into pixels of the size passed in, so 50 percent of 300 gives
    /// 150. Left, top, width and translate in the resolved style come from the element's layout,
    /// not from the stored values.
    /// </summary>
    public enum StyleKeyword { Null, Undefined, Auto }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, Row = 2 }
    public enum Wrap { Wrap = 1 }
    public enum Align { FlexStart = 1, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Ellipsis = 1 }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        internal readonly float value;
        internal readonly LengthUnit unit;

        public static Length Percent(float value) => new(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new(value);

        // In pixels, a percentage taken of the given size.
        internal float Of(float size) => unit == LengthUnit.Percent ? value * size / 100f : value;
    }

    public struct Angle
    {
        internal readonly float degrees;
        public Angle(float value, AngleUnit unit = AngleUnit.Degree) => degrees = value;
    }

    public struct Rotate
    {
        internal readonly Angle angle;
        public Rotate(Angle angle) => this.angle = angle;
    }

    public struct Scale
    {
        internal readonly Vector3 value;
        public Scale(Vector2 scale) => value = new(scale.x, scale.y, 1f);
        public Scale(Vector3 scale) => value = scale;
    }

    public struct Translate
    {
        internal readonly Length x, y;

        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct TransformOrigin
    {
        internal readonly Length x, y;

        public TransformOrigin(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }
    }

    // The font an element's text is drawn with; the stand-in draws no text, so it only travels between styles.
    public struct FontDefinition { }

    public struct Background
    {
        public Texture2D texture { get; internal set; }
        public Sprite sprite { get; internal set; }
        public RenderTexture renderTexture { get; internal set; }
    }

    // Each inline style value is either a value (keyword Undefined) or a keyword; not set reads keyword Null.
    public struct StyleFloat
    {
        public StyleFloat(float v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        public float value { get; }
        public StyleKeyword keyword { get; }

        public static implicit operator StyleFloat(float v) => new(v);
    }

    public struct StyleLength
    {
        internal readonly Length value;
        internal readonly StyleKeyword keyword;

        public StyleLength(Length v)
        {
            value = v;
            keyword = StyleKeyword.Undefined;
        }

        StyleLength(StyleKeyword keyword)
        {
            value = default;
            this.keyword = keyword;
        }

        public static implicit operator StyleLength(float v) => new(new Length(v));
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new(keyword);

        // In pixels, or null when the style leaves it to the layout (not set, or auto).
        internal float? Of(float size) => keyword == StyleKeyword.Undefined ? value.Of(size) : null;
    }

    /// <summary>
    /// Unity's StyleColor, like each of its other style value types, also carries a keyword, so an
    /// unset color reads as keyword Null there. This one and the enum, background, font and
    /// transform wrappers below carry only the value, so an unset value reads as the type's
    /// default.
    /// </summary>
    public struct StyleColor
    {
        internal readonly Color value;
        public StyleColor(Color v) => value = v;
        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct StyleEnum<T> where T : struct, Enum
    {
        internal readonly T value;
        public StyleEnum(T v) => value = v;
        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    public struct StyleBackground
    {
        internal readonly Background value;
        public StyleBackground(Texture2D v) => value = new Background { texture = v };
    }

    public struct StyleFontDefinition
    {
        internal readonly FontDefinition value;
        public StyleFontDefinition(FontDefinition v) => value = v;
        public static implicit operator StyleFontDefinition(FontDefinition v) => new(v);
    }

    public struct StyleTranslate
    {
        internal readonly Translate value;
        public StyleTranslate(Translate v) => value = v;
        public static implicit operator StyleTranslate(Translate v) => new(v);
    }

    public struct StyleRotate
    {
        internal readonly Rotate value;
        public StyleRotate(Rotate v) => value = v;
        public static implicit operator StyleRotate(Rotate v) => new(v);
    }

    public struct StyleScale
    {
        internal readonly Scale value;
        public StyleScale(Scale v) => value = v;
        public static implicit operator StyleScale(Scale v) => new(v);
    }

    public struct StyleTransformOrigin
    {
        internal readonly TransformOrigin value;
        public StyleTransformOrigin(TransformOrigin v) => value = v;
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
    }

    // An element's inline style: each value reads back as it was last set.
    public class IStyle
    {
        readonly Dictionary<string, object> values = new();

        T Get<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            values.TryGetValue(name, out var value) ? (T)value : default;

        /// <summary>
        /// In Unity, setting an inline style value also marks the element for layout and repaint.
        /// Here Set only stores the value; the layout is worked out afresh each time it is read.
        /// </summary>
        void Set<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null) => values[name] = value;

        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value); }
    }

    // The values an element is shown with: its inline style where set, else the plain default;
    // positions and sizes are its layout's.
    public class IResolvedStyle
    {
        readonly VisualElement element;

        internal IResolvedStyle(VisualElement element) => this.element = element;

        IStyle Style => element.style;

        public DisplayStyle display => Style.display.value;
        public Visibility visibility => Style.visibility.value;
        public float opacity => Style.opacity.keyword == StyleKeyword.Undefined ? Style.opacity.value : 1f;
        public Color color => Style.color.value;
        public Color backgroundColor => Style.backgroundColor.value;
        public Background backgroundImage => Style.backgroundImage.value;
        public FontDefinition unityFontDefinition => Style.unityFontDefinition.value;
        public float left => element.layout.x;
        public float top => element.layout.y;
        public float width => element.layout.width;

        public Vector3 translate
        {
            get
            {
                var offset = element.Offset(element.layout);
                return new(offset.x, offset.y, 0f);
            }
        }
    }
}
