/*
 * Builds the add-on's interface elements in code and keeps them in the host game's look. Colours
 * come through a parse cache. The gold values are overwritten once ReadSkin has built hidden
 * copies of the game's own controls under the game's adopted style sheets and read back what they
 * resolve to. Small builders such as Box, Row, Text, Border and Round are combined by the panel,
 * button and gauge builders, and OnClick and OnHover attach the handlers. A shared tween list
 * drives the motions: Animate queues a tween and Tick, which must be called repeatedly, advances
 * it and retires it. UiChain gives Grow, Fill, Pad, the top and left margins, Height and Stretch in
 * chained form, each returning the element's own type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

using SIImage = SI.Bindable.SIImage;
using SIGradient = SI.Bindable.SIGradient;

namespace TrainingAssistant;

// Training's screens wear the game's own skin. Every helper below sizes and places in code,
// and takes the game's classes where the game's sheets are adopted.
internal static class Ui
{
    /// <summary>
    /// Cache of parsed colours, keyed by the exact string. It is declared above the colour fields
    /// because static initialisers run in textual order, and those fields call Hex while the class
    /// is initialised; placed lower, it would still be null at that point.
    /// </summary>
    private static readonly Dictionary<string, Color> hexes = new();
    /// <summary>
    /// Parses a string once and stores the result. A string that does not parse is stored as
    /// magenta, so a bad value shows up on screen and is never parsed again.
    /// </summary>
    public static Color Hex(string hex) =>
        hexes.TryGetValue(hex, out var colour) ? colour
            : hexes[hex] = ColorUtility.TryParseHtmlString(hex, out var parsed) ? parsed : Color.magenta;

    /// <summary>
    /// Linear blend, where 0 gives a and 1 gives b. For example, towardsB 0.25 keeps three quarters
    /// of a.
    /// </summary>
    public static Color Mix(Color a, Color b, float towardsB) => Color.Lerp(a, b, towardsB);
    /// <summary>
    /// Keeps the colour's RGB and replaces only its alpha.
    /// </summary>
    public static Color Faded(Color color, float alpha) => new(color.r, color.g, color.b, alpha);

    public static readonly Color ScreenBack = Hex("#191919");
    public static readonly Color BarBack = Hex("#222222");
    public static readonly Color Foot = Hex("#1f1f1f");
    public static readonly Color PanelBack = Hex("#2b2b2b");
    public static readonly Color Line = Hex("#3d3d3d");
    public static readonly Color FaintLine = Hex("#2e2e2e");
    public static readonly Color Plain = Hex("#e8eaee");
    public static readonly Color Dim = Hex("#a9adb3");
    public static readonly Color Mute = Hex("#7d8187");
    public static readonly Color Lime = Hex("#b5ed28");
    public static readonly Color White = Color.white;
    public static readonly Color Good = Hex("#7fd35a");
    public static readonly Color Bad = Hex("#f0653f");
    public static readonly Color ButtonHover = Hex("#3a3a3a");
    public static readonly Color OptionBack = Hex("#333333");
    public static readonly Color OptionHover = Hex("#3d3d3d");
    public static readonly Color OptionLine = Hex("#555555");
    public static readonly Color OptionOn = Hex("#474747");
    public static readonly Color Alert = Hex("#f0443e");
    public static readonly Color Teal = Hex("#188b78");

    /// <summary>
    /// Writes only RGB, so any alpha in the colour is dropped from the string.
    /// </summary>
    public static string HexOf(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);
    /// <summary>
    /// Wraps text in a rich-text colour tag, using the alpha-free hex from HexOf.
    /// </summary>
    public static string Coloured(string text, Color color) => $"<color={HexOf(color)}>{text}</color>";

    // Copies the game's own sheet references onto an element, which is how a mod's overlay
    // on top of the game takes the game's classes. The sheets are shared objects, referenced
    // rather than copied, so this is cheap.
    public static void AdoptGameStyles(VisualElement element, VisualElement screen)
    {
        // Keyed on each sheet's native Pointer rather than the managed object, so a sheet that
        // appears at several levels of the tree is added only once.
        var added = new HashSet<nint>();
        // Walks from the screen up through every ancestor to the root, so sheets applied anywhere
        // above the screen are gathered as well.
        for (var e = screen; e is not null; e = e.hierarchy.parent)
        {
            var sheets = e.styleSheets;
            for (var i = 0; i < sheets.count; i++)
            {
                var sheet = sheets[i];
                if (sheet != null && added.Add(sheet.Pointer))
                    element.styleSheets.Add(sheet);
            }
        }
    }

    // The game's gold, replaced by ReadSkin with what the game's own title text paints.
    public static Color Gold = Hex("#f6c600");

    // The gold button's wash, replaced by ReadSkin with what the game's own gradient paints.
    public static Color GoldStart = Hex("#9c8628");

    /// <summary>
    /// The gold button's lower gradient colour, paired with GoldStart and also replaced by
    /// ReadSkin.
    /// </summary>
    public static Color GoldEnd = Hex("#7d6b19");

    /// <summary>
    /// These derived golds are worked out on each read, so they follow ReadSkin's values. A control
    /// takes them when it is built, so a control built before the read keeps the earlier colours.
    /// </summary>
    public static Color GoldLine => Mix(GoldStart, White, 0.14f);
    public static Color GoldLight => Mix(Gold, White, 0.25f);
    public static Color GoldInk => Mix(Gold, White, 0.62f);

    // Reads the gold from the game's own controls: a primary button's gradient and a title's
    // text, built off-screen under the game's sheets and read a moment later.
    public static void ReadSkin(VisualElement screen)
    {
        // Without a panel there is no tree to attach the probe to, and the defaults stay in place.
        var root = screen?.panel?.visualTree;
        if (root is null) return;

        // Probe container. It is absolutely placed 5000px to the left so it lays out and resolves
        // styles without being seen, and it ignores the pointer.
        var host = new VisualElement { pickingMode = PickingMode.Ignore };
        host.style.position = Position.Absolute;
        host.style.left = -5000;
        AdoptGameStyles(host, screen);

        // Mirrors a primary button; the game's sheets give the nested sigradient its colours.
        var trigger = Classes(new VisualElement { pickingMode = PickingMode.Ignore }, "sibutton", "buttons-button-primary-default", "button-size-medium");

        var gradient = Classes(new SIGradient { pickingMode = PickingMode.Ignore }, "sigradient");
        trigger.Add(gradient);
        host.Add(trigger);

        // ClearClassList strips the Label's own classes, so only the game's title classes decide
        // the resolved text colour.
        var title = new Label("x") { pickingMode = PickingMode.Ignore };
        title.ClearClassList();
        Classes(title, "thematic-sm", "title-link-primary-text");
        host.Add(title);

        // Styles resolve only once the probe is in a panel's tree.
        root.Add(host);

        // Reading happens in the callback passed to GameData.After with 0.25, not straight away,
        // because resolved values are not ready in the same frame the probe is attached.
        GameData.After(0.25f, () =>
        {
            try
            {
                // An alpha of 0.5 or less is taken to mean the value did not resolve, and the
                // defaults are kept. The start colour is taken together with the end colour.
                if (gradient.m_endColour.a > 0.5f)
                {
                    GoldStart = gradient.m_startColour;
                    GoldEnd = gradient.m_endColour;
                }
                if (title.resolvedStyle.color.a > 0.5f) Gold = title.resolvedStyle.color;
            }
            catch (Exception error)
            {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] the skin's colours: {error.Message}");
            }
            // Runs after the catch block, so the probe is removed even when reading fails.
            host.RemoveFromHierarchy();
        });
    }

    // Assigns the game's own classes.
    public static T Classes<T>(T element, params string[] names) where T : VisualElement
    {
        // Adds classes and keeps any already present, then returns the element so calls can be
        // chained.
        foreach (var name in names)
            element.AddToClassList(name);
        return element;
    }

    // A plain rectangle, and everything below builds on it.
    public static VisualElement Box(float? width = null, float? height = null, Color? back = null)
    {
        // Every builder starts from this box and ignores the pointer, so clicks pass through until
        // OnClick or OnHover switches picking on.
        var box = new VisualElement { pickingMode = PickingMode.Ignore };
        if (width is { } w) box.style.width = w;
        if (height is { } h) box.style.height = h;
        if (back is { } b) box.style.backgroundColor = b;
        box.style.flexShrink = 0; // so a panel keeps its width and the text in it wraps
        return box;
    }

    /// <summary>
    /// Lays children out left to right and centres them vertically.
    /// </summary>
    public static VisualElement Row(float? width = null, float? height = null)
    {
        var row = Box(width, height);
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        return row;
    }

    public static VisualElement Column(float? width = null, float? height = null)
    {
        var column = Box(width, height);
        column.style.flexDirection = FlexDirection.Column;
        return column;
    }

    // A child that sizes to the rest of its row rather than to its text.
    public static T Grow<T>(T element, float weight = 1f) where T : VisualElement
    {
        // A basis and minimum of 0 make the free space split purely by weight. For example,
        // weights 1 and 2 in one row take one third and two thirds, whatever their text.
        element.style.flexGrow = weight;
        element.style.flexShrink = 1f;
        element.style.flexBasis = 0;
        element.style.minWidth = 0;
        element.style.minHeight = 0;
        return element;
    }

    // A child laid over everything else.
    public static T Fill<T>(T element, float inset = 0f) where T : VisualElement
    {
        // Absolute with equal offsets on all four sides. A negative inset reaches outside the
        // parent, which is how Glow places its rings.
        element.style.position = Position.Absolute;
        element.style.left = inset;
        element.style.right = inset;
        element.style.top = inset;
        element.style.bottom = inset;
        return element;
    }

    // Text in one of the game's type classes, with its own size and colour and no margins
    // or padding.
    static Label NewText(string text, string typeClass, float size, Color color)
    {
        // A null text becomes an empty label.
        var label = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        // Removes the Label's own classes so the one type class and the inline values below are
        // all that style it.
        label.ClearClassList();
        label.AddToClassList(typeClass);
        label.style.fontSize = size;
        label.style.color = color;
        // Single line and no shrink by default; Paragraph and Cut loosen these.
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.flexShrink = 0;
        label.style.marginLeft = 0;
        label.style.marginRight = 0;
        label.style.marginTop = 0;
        label.style.marginBottom = 0;
        label.style.paddingLeft = 0;
        label.style.paddingRight = 0;
        label.style.paddingTop = 0;
        label.style.paddingBottom = 0;
        return label;
    }

    /// <summary>
    /// bold picks the game's heading class, otherwise its body class; size and colour are still set
    /// inline.
    /// </summary>
    public static Label Text(string text, float size, Color color, bool bold = false) =>
        NewText(text, bold ? "heading-sm" : "body-sm", size, color);

    /// <summary>
    /// The game's medium label class, used for button captions; without a colour it is Plain.
    /// </summary>
    public static Label Semi(string text, float size, Color? color = null) => NewText(text, "label-md", size, color ?? Plain);

    public static Label Paragraph(string text, float size, Color color)
    {
        var label = Text(text, size, color);
        // Wraps, and may shrink so a narrow parent forces the line breaks.
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.flexShrink = 1f;
        return label;
    }

    // Cuts a label's text off at its own edge with an ellipsis.
    public static Label Cut(Label label)
    {
        label.style.overflow = Overflow.Hidden;
        label.style.textOverflow = TextOverflow.Ellipsis;
        label.style.flexShrink = 1f;
        // Without the zero minimum the label would not shrink below its text width, and the
        // ellipsis would never show.
        label.style.minWidth = 0;
        return label;
    }

    public static void Border(VisualElement element, Color color, float width = 1f)
    {
        element.style.borderLeftWidth = width;
        element.style.borderRightWidth = width;
        element.style.borderTopWidth = width;
        element.style.borderBottomWidth = width;
        element.style.borderLeftColor = color;
        element.style.borderRightColor = color;
        element.style.borderTopColor = color;
        element.style.borderBottomColor = color;
    }

    public static void Round(VisualElement element, float radius)
    {
        element.style.borderTopLeftRadius = radius;
        element.style.borderTopRightRadius = radius;
        element.style.borderBottomLeftRadius = radius;
        element.style.borderBottomRightRadius = radius;
    }

    // Unnamed sides are set to 0, as in Margin.
    public static void Pad(VisualElement element, float top = 0f, float right = 0f, float bottom = 0f, float left = 0f)
    {
        element.style.paddingTop = top;
        element.style.paddingRight = right;
        element.style.paddingBottom = bottom;
        element.style.paddingLeft = left;
    }

    /// <summary>
    /// Unnamed sides are set to 0, so this replaces all four margins rather than only the ones
    /// given.
    /// </summary>
    public static T Margin<T>(T element, float top = 0f, float right = 0f, float bottom = 0f, float left = 0f) where T : VisualElement
    {
        element.style.marginTop = top;
        element.style.marginRight = right;
        element.style.marginBottom = bottom;
        element.style.marginLeft = left;
        return element;
    }

    // Nested outlines that round out away from the button, so the border reads as a blurred glow.
    public static void Glow(VisualElement element, Color color, float radius, params float[] alphas)
    {
        // Ring i sits 2i+1 px outside the element with radius plus 2(i+1). For GoldButton's call
        // with radius 4 and alphas 0.8, 0.3, 0.12, the rings sit 1, 3 and 5 px out with radii 6, 8
        // and 10, fading outward.
        for (var i = 0; i < alphas.Length; i++)
        {
            var ring = Fill(Box(), -(i + 1) * 2 + 1);
            Border(ring, Faded(color, alphas[i]), 1f);
            Round(ring, radius + (i + 1) * 2f);
            element.Add(ring);
        }
    }

    // A vertical wash laid over the whole element.
    public static SIGradient Gradient(VisualElement element, Color start, Color end, float radius = 0f)
    {
        // Covers the whole element, and being added last it is drawn over the element's earlier
        // children.
        var gradient = Fill(new SIGradient { pickingMode = PickingMode.Ignore }, 0f);
        gradient.GradientDirection = SIGradient.Direction.Vertical;
        gradient.ApplyColours(start, end);
        // Radius 0 leaves the corners square and skips Round.
        if (radius > 0f) Round(gradient, radius);
        element.Add(gradient);
        return gradient;
    }

    // One of the game's own pictures by address.
    public static SIImage GameImage(string address, float size)
    {
        var image = new SIImage { pickingMode = PickingMode.Ignore };
        image.style.width = size;
        image.style.height = size;
        image.style.flexShrink = 0f;
        image.scaleMode = ScaleMode.ScaleToFit;
        // A picture that fails to load is logged and the empty image is still returned, so layout
        // keeps its space.
        try { image.SetImage(address, null); }
        catch (Exception error) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] picture {address}: {error.Message}"); }
        return image;
    }

    // An icon drawn by one of the game's classes.
    public static Image Icon(string className, float size)
    {
        var image = new Image { pickingMode = PickingMode.Ignore };
        // Pairs Unity's image class with the game class that supplies the picture.
        Classes(image, "unity-image", className);
        image.style.width = size;
        image.style.height = size;
        image.style.flexShrink = 0f;
        return image;
    }

    // One panel of the screen: the panel background, a 1px border, a 6px radius and padding.
    public static VisualElement PanelBox()
    {
        // Named argument, so only the private overload with a background matches.
        var panel = Column(back: PanelBack);
        Border(panel, Line, 1f);
        Round(panel, 6f);
        Pad(panel, 9f, 12f, 9f, 12f);
        return panel;
    }

    /// <summary>
    /// Overload that adds a background. A two-argument call to Column resolves to the public
    /// overload because this one would need a defaulted parameter, so the inner call does not
    /// recurse.
    /// </summary>
    static VisualElement Column(float? width = null, float? height = null, Color? back = null)
    {
        var column = Column(width, height);
        if (back is { } colour) column.style.backgroundColor = colour;
        return column;
    }

    // The panel's title bar, in capitals, with an optional note on the right.
    public static VisualElement PanelTitle(string title, string note = null)
    {
        var row = Row();
        row.style.marginBottom = 7f;
        row.Add(Heading(title));
        if (!string.IsNullOrEmpty(note))
        {
            var hint = Text(note, 11f, Mute);
            // An auto left margin takes up the row's spare width, pushing the note to the far
            // right.
            hint.style.marginLeft = StyleKeyword.Auto; // righthand
            row.Add(hint);
        }
        return row;
    }

    public static Label Heading(string title)
    {
        // A null title becomes empty. Capitals use the invariant culture, so the result does not
        // depend on the player's locale.
        var heading = new Label((title ?? "").ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
        heading.ClearClassList();
        Classes(heading, "thematic-sm", "title-link-primary-text", "content-no-wrap");
        heading.style.flexShrink = 0;
        heading.style.marginLeft = 0;
        heading.style.marginRight = 0;
        heading.style.marginTop = 0;
        heading.style.marginBottom = 0;
        heading.style.paddingLeft = 0;
        heading.style.paddingRight = 0;
        heading.style.paddingTop = 0;
        heading.style.paddingBottom = 0;
        return heading;
    }

    // Makes the element pickable, gives it the game's clickable classes, and runs the click
    // without letting the event reach anything behind it.
    public static void OnClick(VisualElement element, Action click)
    {
        // Turns picking on, since every builder here starts with picking off.
        element.pickingMode = PickingMode.Position;
        Classes(element, "HasSIClickable", "sitext-hover-cursor");
        // The managed lambda goes through DelegateSupport.ConvertDelegate to become the IL2CPP
        // callback type that RegisterCallback accepts.
        element.RegisterCallback<ClickEvent>(DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(new Action<ClickEvent>(e =>
        {
            // Stopped before the click runs, so propagation ends even when the click throws. A
            // failing click is logged, not rethrown into the UI event loop.
            e.StopPropagation();
            try { click(); } catch (Exception error) { TrainingAssistantPlugin.Logger.LogError($"[Training] {error}"); }
        })));
    }

    public static void OnHover(VisualElement element, Action<bool> paint)
    {
        element.pickingMode = PickingMode.Position;
        // Enter paints with true and leave with false; the caller decides what each state looks
        // like.
        element.RegisterCallback<PointerEnterEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(new Action<PointerEnterEvent>(_ => paint(true))));
        element.RegisterCallback<PointerLeaveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(new Action<PointerLeaveEvent>(_ => paint(false))));
    }

    // A grey button: the panel background, a grey border and a 4px rounded corner.
    public static VisualElement GreyButton(string text, Action click, bool enabled = true, float height = 32f, float fontSize = 13f)
    {
        var button = Row(height: height);
        Pad(button, 0, 14f, 0, 14f);
        button.style.justifyContent = Justify.Center;
        button.style.backgroundColor = PanelBack;
        Border(button, Hex("#666666"), 1f);
        Round(button, 4f);

        button.Add(Semi(text, fontSize, Hex("#eeeeee")));

        // An enabled button with no click action gets neither handler nor dimming. A disabled one
        // is only dimmed to 0.45 and has no handlers.
        if (enabled && click is not null)
        {
            OnClick(button, click);
            OnHover(button, inside => button.style.backgroundColor = inside ? ButtonHover : PanelBack);
        }
        else if (!enabled) button.style.opacity = 0.45f;
        return button;
    }

    // A small button tinted with the gold, stronger while it is on.
    public static VisualElement TintedButton(string text, Action click, bool on = false, float height = 28f, float fontSize = 11.5f)
    {
        // An on button holds 0.3 alpha whether hovered or not. An off button moves between 0.14 at
        // rest and 0.24 under the pointer.
        Color Tint(bool hover) => Faded(Gold, on ? 0.3f : hover ? 0.24f : 0.14f);

        var button = Row(height: height);
        // The fixed height from Row is replaced by auto with that height as a minimum, so a
        // caption that wraps can make the button taller.
        button.style.height = StyleKeyword.Auto;
        button.style.minHeight = height;
        Pad(button, 3f, 8f, 3f, 8f);
        button.style.justifyContent = Justify.Center;
        button.style.backgroundColor = Tint(false);
        Border(button, on ? GoldLight : GoldLine, 1f);
        Round(button, 4f);

        var label = Semi(text, fontSize, on ? White : GoldInk);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        button.Add(label);
        OnClick(button, click);
        OnHover(button, inside => button.style.backgroundColor = Tint(inside));
        return button;
    }

    // A primary action in the game's gold: the game's primary button class over a vertical
    // wash, with an optional step badge, an arrow and a glow.
    public static VisualElement GoldButton(string text, Action click, bool enabled = true, int? step = null, bool glow = false, float height = 34f, float size = 14f, bool chevron = true)
    {
        var button = Row(height: height);
        Pad(button, 0f, chevron ? 10f : 16f, 0, 16f);
        Round(button, 4f);
        // A disabled gold button gets a flat fill instead of the primary class and gradient, and
        // later it also skips the click and the glow.
        if (!enabled)
        {
            // A muted fill, a visible border, and reduced alpha over the whole control.
            button.style.backgroundColor = Hex("#4a4a44");
            Border(button, Hex("#666666"), 1f);
            button.style.opacity = 0.75f;
        }
        else
        {
            button.AddToClassList("buttons-button-primary-default");
            button.style.flexDirection = FlexDirection.Row;
            button.style.alignItems = Align.Center;
            button.style.justifyContent = Justify.FlexStart;
            button.style.minHeight = height;
            button.style.flexGrow = 0f;
            Border(button, GoldLine, 1f);

            // Holds only the sigradient class and no colours set here. Added first, it sits behind
            // the badge, caption and chevron added after it.
            var paint = Fill(Classes(new SIGradient { pickingMode = PickingMode.Ignore }, "sigradient"));
            paint.GradientDirection = SIGradient.Direction.Vertical;
            // One pixel smaller than the button's 4px corner, so it fits inside the 1px border.
            Round(paint, 3f); // inside the border
            button.Add(paint);
        }

        if (step is { } n)
        {
            var badge = Row(width: 18, height: 18);
            badge.style.justifyContent = Justify.Center;
            Round(badge, 9f);
            badge.style.backgroundColor = enabled ? White : OptionBack;
            // The step number uses the darker gold end colour, so it shows on the white badge.
            badge.Add(Text(n.ToString(), 11f, enabled ? GoldEnd : Dim, true));
            button.Add(Margin(badge, right: 10f));
        }

        button.Add(Semi(text, size, enabled ? White : Dim));
        if (chevron) AddChevron(button, enabled);

        if (enabled && click is not null)
            OnClick(button, click);

        if (enabled && glow)
            Glow(button, GoldLight, 4f, 0.8f, 0.3f, 0.12f);
        return button;
    }

    // A secondary action in green, a vertical wash that brightens under the pointer.
    public static VisualElement GreenButton(string text, Action click, bool enabled = true, bool chevron = true)
    {
        var start = Hex("#4da84d");
        var end = Hex("#3a8f44");
        var hoverStart = Hex("#5cbc5c");
        var hoverEnd = Hex("#46a04f");

        var button = Row(height: 38f);
        Pad(button, 0f, 11f, 0f, 20f);
        Round(button, 4f);
        Border(button, Hex("#6cc26c"), 1f);
        // Clips the gradient to the button's rounded corners.
        button.style.overflow = Overflow.Hidden;
        var paint = Gradient(button, start, end);
        button.Add(Text(text, 15f, White, bold: true));
        if (chevron) AddChevron(button, enabled);
        if (enabled && click is not null)
        {
            OnClick(button, click);
            // Hover swaps both ends of the same gradient for lighter shades and restores the base
            // pair on leave.
            OnHover(button, inside => paint.ApplyColours(inside ? hoverStart : start, inside ? hoverEnd : end));
        }
        else if (!enabled) button.style.opacity = 0.45f;
        return button;
    }

    // The arrow at a button's right end, set off by a faint divider.
    static void AddChevron(VisualElement button, bool enabled)
    {
        var cluster = Row();
        // Stretches to the button's height less the 6px top and bottom margins, so the divider
        // line stops short of both edges.
        cluster.style.alignSelf = Align.Stretch;
        cluster.style.marginLeft = 12f;
        cluster.style.marginTop = 6f;
        cluster.style.marginBottom = 6f;
        cluster.style.paddingLeft = 10f;
        cluster.style.borderLeftWidth = 1f;
        // Translucent white, so the divider works over both gold and green fills.
        cluster.style.borderLeftColor = new Color(1f, 1f, 1f, 0.28f);
        cluster.Add(Semi("»", 19f, enabled ? White : Dim));
        button.Add(cluster);
    }

    // Fourteen thin vertical bars with one marker bar placed by the value and coloured by it.
    public static VisualElement Gauge(int value)
    {
        var gauge = Row(height: 22);
        gauge.style.backgroundColor = OptionBack;
        Border(gauge, Hex("#5a5a5a"), 1f);
        Round(gauge, 5f);
        Pad(gauge, 0, 7f, 0, 7f);
        // Maps value 28 to bar 0 and 75 to bar 13, linearly, and clamps outside that range. For
        // example, 50 gives 22/47*13 ≈ 6.1, so the marker is bar 6.
        var markerBar = Math.Clamp((int)Math.Round((value - 28) / 47f * 13f), 0, 13);
        // Thresholds at 45, 55 and 68 give four colours; 68 and above uses Good.
        var colour = value < 45 ? Hex("#f0652b") : value < 55 ? Hex("#f5a30f") : value < 68 ? Hex("#e6e51e") : Good;
        for (var i = 0; i < 14; i++)
        {
            // The marked bar is wider and taller in the band colour. Bars 6 and 7 are lighter
            // grey, and the rest are dark.
            var bar = Box(width: i == markerBar ? 3f : 2f, height: i == markerBar ? 16f : 12f,
                back: i == markerBar ? colour : i is >= 6 and <= 7 ? Hex("#a5a5a5") : Hex("#6c6c6c"));
            // The first bar has no left gap, so the padding alone sets the edge spacing.
            if (i > 0) bar.style.marginLeft = 2f;
            gauge.Add(bar);
        }
        return gauge;
    }

    // A small motion system: one clock ticking while any tween is alive.
    private sealed class Tween
    {
        public VisualElement Element;
        public float Start, Duration;
        public Action<VisualElement, float> Apply;
        public Action Done;
    }

    /// <summary>
    /// Shared by every animation. Tick removes entries when they finish or fail, or when their
    /// element has left its panel.
    /// </summary>
    static readonly List<Tween> tweens = new();

    public static void Animate(VisualElement element, float delay, float duration, Action<VisualElement, float> apply, Action done = null)
    {
        // Applies the start state at once, so the element sits hidden or offset through any delay,
        // not in its final state.
        apply(element, 0f);
        tweens.Add(new Tween { Element = element, Start = Time.unscaledTime + delay, Duration = duration, Apply = apply, Done = done });
    }

    // Runs on unscaled time, so the motion plays on while the game is paused.
    public static void Tick()
    {
        if (tweens.Count == 0) return;
        var now = Time.unscaledTime;

        // Runs backwards so RemoveAt does not shift tweens still to be visited. Tweens that Done
        // adds land at the end and first run on the next tick.
        for (var i = tweens.Count - 1; i >= 0; i--)
        {
            var tween = tweens[i];
            // A tween still in its delay is left untouched, keeping the state Animate applied.
            if (now < tween.Start) continue;

            var t = Math.Min(1f, (now - tween.Start) / tween.Duration);
            // A tween whose element has left its panel gets one last apply, then is dropped. Its
            // Done still runs.
            var gone = t >= 1f || tween.Element.panel is null;
            try { tween.Apply(tween.Element, t); }
            catch (Exception error) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] motion: {error.Message}"); gone = true; }
            if (gone)
            {
                tweens.RemoveAt(i);
                tween.Done?.Invoke();
            }
        }
    }

    /// <summary>
    /// Cubic ease-out: fast at first, then settling. For example, t 0.5 gives 0.875.
    /// </summary>
    static float Out(float t) => 1 - (1 - t) * (1 - t) * (1 - t);
    /// <summary>
    /// Starts at 0 and ends at 1, passing above 1 in between. For example, t 0.5 gives 1 - 0.3 +
    /// 0.35 = 1.05, so the element briefly passes its rest point before settling.
    /// </summary>
    static float Overshoot(float t) => 1 + 2.4f * (float)Math.Pow(t - 1, 3) + 1.4f * (float)Math.Pow(t - 1, 2);

    // Rising into place while fading in.
    public static void Rise(VisualElement element, float distance = 14f, float duration = 0.22f) =>
        Animate(element, 0f, duration, (e, t) =>
        {
            var p = Out(t);
            e.style.opacity = p;
            // Starts distance px below and closes in as p reaches 1; opacity follows the same
            // curve.
            e.style.translate = new Translate(0f, distance * (1 - p));
        });

    // The element's own inline opacity, or full opacity if it sets none.
    static float InlineOpacity(VisualElement element) =>
        element.style.opacity.keyword != StyleKeyword.Undefined ? 1f : element.style.opacity.value;

    // Dropping into place from above while fading in.
    public static void Drop(VisualElement element, float delay, float distance = 7f, float duration = 0.28f)
    {
        // Read before Animate, because Animate's first apply overwrites the inline opacity with 0.
        var end = InlineOpacity(element);
        Animate(element, delay, duration, (e, t) =>
        {
            var p = Out(t);
            e.style.opacity = t <= 0 ? 0f : p * end;
            // Negative, so the element starts above its place and falls into it.
            e.style.translate = new Translate(0f, -distance * (1 - p));
        });
    }

    // Landing from above with a slight overshoot and a shrink from a little larger.
    public static void Land(VisualElement element, float delay = 0f, float duration = 0.42f)
    {
        var end = InlineOpacity(element);
        Animate(element, delay, duration, (e, t) =>
        {
            var p = Overshoot(t);
            // Opacity rises linearly and is full by t 0.4, well before the overshoot settles.
            e.style.opacity = t <= 0 ? 0f : Math.Min(1, t * 2.5f) * end;
            e.style.translate = new Translate(0f, -16f * (1 - p));
            // Starts 5% larger and shrinks with the same overshoot curve, so at t 0.5 it is just
            // under full size.
            var scale = 1f + 0.05f * (1 - p);
            e.style.scale = new Scale(new Vector2(scale, scale));
        });
    }

    // A fade only, no movement.
    public static void FadeTo(VisualElement element, float to, float duration = 0.25f)
    {
        // The start is the opacity resolved when the call is made, so a fade begun mid-fade
        // continues from where the element stands.
        var from = element.resolvedStyle.opacity;
        Animate(element, 0f, duration, (e, t) => e.style.opacity = from + (to - from) * Out(t));
    }
}

// The chained forms of Ui's helpers, each returning the element it was given, so a builder's
// result can be styled inline: Ui.Column().Grow().
internal static class UiChain
{
    public static T Grow<T>(this T element) where T : VisualElement => Ui.Grow(element);

    public static T Fill<T>(this T element) where T : VisualElement => Ui.Fill(element);

    public static T Pad<T>(this T element, float top, float right, float bottom, float left) where T : VisualElement
    {
        Ui.Pad(element, top, right, bottom, left);
        return element;
    }

    // Like Ui.Margin, these set the other three margins to 0.
    public static T MarginTop<T>(this T element, float top) where T : VisualElement => Ui.Margin(element, top: top);

    public static T MarginLeft<T>(this T element, float left) where T : VisualElement => Ui.Margin(element, left: left);

    public static T Height<T>(this T element, float height) where T : VisualElement
    {
        element.style.height = height;
        return element;
    }

    // Children stretch across the element's cross axis, where Row centres them.
    public static T Stretch<T>(this T element) where T : VisualElement
    {
        element.style.alignItems = Align.Stretch;
        return element;
    }
}
