// The world file, built into the stand-in game: the data tree's roots, the game's screens as element
// trees, each in a document of its own on the one panel, and the skin the game's style classes give.
// In the data, an object is a record, or a reference to a game object where "$ids" gives the id pairs
// that name it, or, where "$per" names a context field, a value for each of that field's values
// ("$values", a list by index or an object by value); "=path" stands for the value at another path; a
// date (yyyy-MM-dd) is kept packed, as the game keeps it.
using System.Globalization;
using System.Text.Json;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;

namespace Run;

public sealed class World
{
    readonly JsonElement file, data;
    readonly Dictionary<string, TypedValue> built = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (Color? Color, Color? Back, Color? Start, Color? End)> skin = new();
    readonly HashSet<VisualElement> skinned = new();
    readonly Dictionary<int, Texture2D> pictures = new();
    static uint nextField = 100000;
    const uint PersonIdField = 1685218662;

    public World(string path, IPanel panel, Func<string, string> command)
    {
        file = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        data = Of(file, "data") ?? default;
        Application.productName = Of(file, "productName")?.GetString() ?? "";
        SI.Translation.TranslationManager.CurrentLanguage = Of(file, "language")?.GetString() ?? "English";

        var tree = GameSubsystems.Get<BindingSubsystem>();
        foreach (var root in Objects(data)) tree.SetRoot(root.Name, At(root.Name));
        if (Of(file, "today")?.GetString() is { } today) MoveTo(DateOnly.Parse(today, CultureInfo.InvariantCulture));

        foreach (var rule in Objects(Of(file, "styles")))
            skin[rule.Name] = (ColorOf(rule.Value, "color"), ColorOf(rule.Value, "backgroundColor"),
                ColorOf(rule.Value, "startColour"), ColorOf(rule.Value, "endColour"));

        foreach (var picture in Objects(Of(file, "pictures")))
            if (ColorUtility.TryParseHtmlString(picture.Value.GetString(), out var color))
            {
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "person " + picture.Name };
                texture.SetPixel(0, 0, color);
                pictures[int.Parse(picture.Name)] = texture;
            }
        new VisualTreeAsset { name = "PersonPicture" };

        var size = Of(file, "screen")?.EnumerateArray().Select(v => v.GetSingle()).ToArray() ?? new[] { 1920f, 1080f };
        Screen.height = (int)size[1];
        var screen = new Rect(0f, 0f, size[0], size[1]);
        RunLayout.Fix(panel.visualTree, screen);
        foreach (var named in Objects(Of(file, "screens")))
        {
            var document = new UIDocument(panel);
            RunLayout.Fix(document.rootVisualElement, screen);
            document.rootVisualElement.pickingMode = PickingMode.Ignore;
            document.rootVisualElement.Add(Element(named.Value, command));
            bool always = Of(named.Value, "always")?.GetBoolean() ?? false;
            if (!always) document.rootVisualElement.style.display = DisplayStyle.None;
            Screens[named.Name] = (document, new PanelID { name = named.Name }, Of(named.Value, "overlay")?.GetBoolean() ?? false);
        }
    }

    // A screen takes the place of the one shown before; an overlay opens over it until it is closed.
    public Dictionary<string, (UIDocument Document, PanelID Id, bool Overlay)> Screens { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Start => Of(file, "start")?.GetString();

    // The game moves to a date, which the data tree holds at Game.CurrentGameDay.
    public void MoveTo(DateOnly date)
    {
        var tree = GameSubsystems.Get<BindingSubsystem>();
        Field("CurrentGameDay");
        if (tree.Resolve(null, "Game") is not { } game) tree.SetRoot("Game", game = TypedValue.Create(new Record()));
        game.SetTypedValue(".CurrentGameDay", TypedValue.Create(Packed(date)));
    }

    // A date as the game keeps it: the year from bit 17, the day of the year from bit 8.
    static int Packed(DateOnly date) => date.Year << 17 | date.DayOfYear << 8;

    static JsonElement? Of(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var found) ? found : null;

    static IEnumerable<JsonProperty> Objects(JsonElement? element) =>
        element is { ValueKind: JsonValueKind.Object } e ? e.EnumerateObject() : Enumerable.Empty<JsonProperty>();

    static Color? ColorOf(JsonElement rule, string name) =>
        Of(rule, name)?.GetString() is { } text && ColorUtility.TryParseHtmlString(text, out var color) ? color : null;

    // A field's id: its number where the world gives one, else the id its name has, or a new one.
    static uint Field(string name)
    {
        if (uint.TryParse(name, out var id)) return id;
        if (PropertyIdentifierSet.Instance.IdOf(name) is { } known) return known;
        PropertyIdentifierSet.Instance.Add(nextField, name);
        return nextField++;
    }

    // The value at a path of the world's data; a step that meets "=path" goes on from there, so the
    // same record stands at every path that names it.
    TypedValue At(string path)
    {
        var steps = path.Split('.');
        var element = data;
        for (int i = 0; i <= steps.Length; i++)
        {
            if (element.ValueKind == JsonValueKind.String && element.GetString() is ['=', .. var target])
                return At(string.Join('.', steps[i..].Prepend(target)));
            if (i == steps.Length) break;
            element = element.ValueKind == JsonValueKind.Array ? element[int.Parse(steps[i])] : element.GetProperty(steps[i]);
        }
        return Build(element, path);
    }

    TypedValue Build(JsonElement element, string path)
    {
        if (built.TryGetValue(path, out var made)) return made;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object when Of(element, "$per")?.GetString() is { } context:
                var each = new Dictionary<string, TypedValue>();
                var values = element.GetProperty("$values");
                foreach (var (key, value) in values.ValueKind == JsonValueKind.Array
                    ? values.EnumerateArray().Select((value, index) => (index.ToString(CultureInfo.InvariantCulture), value))
                    : values.EnumerateObject().Select(field => (field.Name, field.Value)))
                    each[key] = Build(value, path + "." + key);
                return built[path] = TypedValue.Create(new PerContext(context, each));
            case JsonValueKind.Object:
                var record = new Record();
                built[path] = made = Of(element, "$ids") is { } ids
                    ? TypedValue.Create(new InteropReference(new(ids.EnumerateObject().Select(id => new InteropReference.Pair(uint.Parse(id.Name),
                        id.Value.ValueKind == JsonValueKind.String ? Packed(DateOnly.ParseExact(id.Value.GetString(), "yyyy-MM-dd")) : id.Value.GetInt32()))), record))
                    : TypedValue.Create(record);
                foreach (var field in element.EnumerateObject().Where(field => field.Name != "$ids"))
                    record[Field(field.Name)] = Build(field.Value, path + "." + field.Name);
                return made;
            case JsonValueKind.Array:
                var list = new Il2CppSystem.Collections.Generic.List<TypedValue>();
                built[path] = made = TypedValue.Create(list);
                int index = 0;
                foreach (var item in element.EnumerateArray()) list.Add(Build(item, path + "." + index++));
                return made;
            case JsonValueKind.String:
                var text = element.GetString();
                if (text is ['=', .. var target]) return At(target);
                return DateOnly.TryParseExact(text, "yyyy-MM-dd", out var date) ? TypedValue.Create(Packed(date)) : TypedValue.Create(text);
            case JsonValueKind.Number:
                return element.TryGetInt32(out var number) ? TypedValue.Create(number) : TypedValue.Create(element.GetRawText());
            case JsonValueKind.True:
            case JsonValueKind.False:
                return TypedValue.Create(element.GetBoolean());
            default:
                return TypedValue.Create(NullReference.Instance);
        }
    }

    // An element of a screen: its type (VisualElement unless named), name, classes, text and
    // rectangle, a row where it lays its children along, and what the game does on a click on it
    // or a choice in it: runner commands. Its children may also be written as texts (labels) or as
    // a calendar day's sessions, with what a click on a session does.
    static VisualElement Element(JsonElement e, Func<string, string> command)
    {
        var typeName = Of(e, "type")?.GetString() ?? nameof(VisualElement);
        var type = typeof(VisualElement).Assembly.GetTypes()
            .FirstOrDefault(t => t.Name == typeName && typeof(VisualElement).IsAssignableFrom(t))
            ?? throw new InvalidDataException($"no element type {typeName}");
        var made = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
        var element = (VisualElement)made.Invoke(made.GetParameters().Select(p => p.DefaultValue).ToArray());
        element.name = Of(e, "name")?.GetString() ?? "";
        foreach (var name in (Of(e, "class")?.GetString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            element.AddToClassList(name);
        if (element is TextElement textElement && Of(e, "text")?.GetString() is { } text) textElement.text = text;
        if (Of(e, "rect") is { } rect)
        {
            var at = rect.EnumerateArray().Select(v => v.GetSingle()).ToArray();
            RunLayout.Fix(element, new Rect(at[0], at[1], at[2], at[3]));
        }
        if (Of(e, "row")?.GetBoolean() == true) element.style.flexDirection = FlexDirection.Row;
        if (Of(e, "hidden")?.GetBoolean() == true) element.style.display = DisplayStyle.None;
        if (Of(e, "click")?.GetString() is { } click)
            element.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(new Action<ClickEvent>(_ => command(click))));
        if (element is SIDropdown dropdown && Of(e, "select") is { } choices)
        {
            var each = choices.EnumerateArray().Select(c => c.GetString()).ToArray();
            dropdown.Selected += index => { if (index >= 0 && index < each.Length && each[index] != null) command(each[index]); };
        }
        foreach (var child in Of(e, "children")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
            element.Add(Element(child, command));
        foreach (var line in Of(e, "texts")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
            element.Add(new Label(line.GetString()));
        var opens = Of(e, "sessionClick")?.GetString();
        foreach (var session in Of(e, "sessions")?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
            element.Add(Cell(session.GetString(), opens, command));
        return element;
    }

    // A day's cell on the training calendar: a session, a button under the session class with its
    // name, which runs the day's session click; or, written "#Opponent", the match.
    static VisualElement Cell(string session, string click, Func<string, string> command)
    {
        if (session.StartsWith('#')) return new Label(session[1..]) { name = "TeamOpponent" };
        var cell = new VisualElement();
        cell.AddToClassList("calendar-training-session-gradient-element");
        var button = new SIButton();
        if (click != null)
            button.RegisterCallback(DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(new Action<ClickEvent>(_ => command(click))));
        button.Add(new Label(session) { name = "Name" });
        cell.Add(button);
        return cell;
    }

    // The game's style classes, as its sheets paint them: a rule "a b" paints an element of class b
    // inside one of class a, and fills what the element's own style leaves unset.
    public void Skin(VisualElement root)
    {
        foreach (var element in Tree(root))
        {
            if (skinned.Contains(element)) continue;
            var classes = ClassesOf(element);
            foreach (var (selector, rule) in skin)
            {
                var names = selector.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!classes.Contains(names[^1]) || !names[..^1].All(outer => Inside(element, outer))) continue;
                skinned.Add(element);
                if (rule.Color is { } color && element.resolvedStyle.color.a == 0f) element.style.color = color;
                if (rule.Back is { } back && element.resolvedStyle.backgroundColor.a == 0f) element.style.backgroundColor = back;
                if (element is SIGradient gradient && gradient.m_endColour.a == 0f && rule.Start is { } start && rule.End is { } end)
                    gradient.ApplyColours(start, end);
            }
        }
    }

    // The game's PersonPicture template: bound to a person, it shows that person's picture.
    public void Pictures(VisualElement root)
    {
        var tree = GameSubsystems.Get<BindingSubsystem>();
        foreach (var bound in Tree(root).OfType<BindingRoot>().Where(b => b.Bound != null).ToList())
        {
            var key = bound.Bound.Value;
            var ids = (tree.Get(ref key)?.Get() as InteropReference)?.m_id;
            for (int i = 0; ids != null && i < ids.Count; i++)
                if (ids[i].ID == PersonIdField && pictures.TryGetValue(ids[i].Value, out var picture)
                    && bound.Q<TemplateContainer>() is { } template && template.Q<Image>() == null)
                {
                    var shown = new Image { image = picture };
                    shown.style.width = shown.style.height = Length.Percent(100f);
                    template.Add(shown);
                }
        }
    }

    static bool Inside(VisualElement element, string className)
    {
        for (var at = element.hierarchy.parent; at != null; at = at.hierarchy.parent)
            if (at.ClassListContains(className)) return true;
        return false;
    }

    public static IEnumerable<VisualElement> Tree(VisualElement root)
    {
        yield return root;
        for (int i = 0; i < root.hierarchy.childCount; i++)
            foreach (var e in Tree(root.hierarchy.ElementAt(i)))
                yield return e;
    }

    public static List<string> ClassesOf(VisualElement element)
    {
        var names = new List<string>();
        var list = element.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
        for (int i = 0; list != null && i < list.Count; i++) names.Add(list[i]);
        return names;
    }
}
