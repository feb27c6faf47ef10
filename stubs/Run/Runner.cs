// The runner: plays the mod loader and the game around the plug-in. It builds the world, loads the
// plug-in as the loader does (the [BepInPlugin] class, created, then Load), and runs frames: the
// clock moves on, the frame's input is set and dispatched, every component the plug-in added is
// updated, the game's skin and layout are applied, and changed geometry is reported. Commands come
// one a line and each gets its answer back as text.
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using FM.GamePlugin;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Run;

public sealed class Runner
{
    readonly IPanel panel = new();
    readonly World world;
    readonly List<BasePlugin> plugins = new();
    readonly PanelManager manager = new();
    List<VisualElement> hovered = new();
    string shown;

    public Runner(string worldPath, string folder = null, string pluginPath = null)
    {
        folder ??= Directory.CreateTempSubdirectory("training-assistant-").FullName;
        Paths.UseGameRoot(folder);
        GameSubsystems.Reset();
        // A new game: the documents of an earlier one go.
        foreach (var old in UnityEngine.Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
            UnityEngine.Object.Destroy(old);
        ManualSingleton<PanelManager>.Instance = manager;
        world = new World(worldPath, panel, Do);
        var resources = new ResourcesSubsystem();
        resources.m_localPaths.Add(new ResourcesSubsystem.LocalPath(Path.Combine(folder, "graphics")));
        Console.WriteLine($"[runner] world {Path.GetFileName(worldPath)}, game folder {folder}");
        if (world.Start is { } start) Do("screen " + start);
        Load(pluginPath ?? Path.Combine(AppContext.BaseDirectory, "TrainingAssistant.dll"));
    }

    public bool Quit { get; private set; }

    // As the loader does: every class with [BepInPlugin] that is a plug-in is listed, created and loaded,
    // beside the runner's own host.
    void Load(string path)
    {
        var assembly = AssemblyLoadContext.GetLoadContext(typeof(Runner).Assembly).LoadFromAssemblyPath(Path.GetFullPath(path));
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException partly) { types = partly.Types.Where(t => t != null).ToArray(); }
        foreach (var type in types.Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            if (type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
            IL2CPPChainloader.Instance.Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata };
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            plugins.Add(plugin);
        }
        if (plugins.Count == 0) Console.WriteLine($"[runner] no plug-in in {path}");
    }

    // One command; the answer, or "" when there is nothing to say.
    public string Do(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        var rest = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "frames": return Frames(int.Parse(rest, CultureInfo.InvariantCulture));
                case "wait": return Frames((int)Math.Ceiling(float.Parse(rest, CultureInfo.InvariantCulture) / Time.Step));
                case "click": return Click(rest, 0);
                case "rightclick": return Click(rest, 1);
                case "hover": return PointOf(rest) is { } over ? Hover(over) : Missing(rest);
                case "drag": return Drag(rest);
                case "key": return Key(rest);
                case "screen": return ShowScreen(rest);
                case "close": return Close(rest);
                case "show": return Show(rest);
                case "data": return Describe(GameSubsystems.Get<BindingSubsystem>().Resolve(null, rest), 2) ?? $"no data at {rest}";
                case "events": return Events();
                case "day":
                    var date = DateOnly.ParseExact(rest, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    world.MoveTo(date);
                    return $"today is {date:yyyy-MM-dd}";
                case "quit":
                    Quit = true;
                    return "";
                default: return $"unknown command: {words[0]}";
            }
        }
        catch (Exception error) when (error is FormatException or ArgumentException or OverflowException)
        {
            return $"{words[0]}: {error.Message}";
        }
    }

    // A frame: the clock moves on, then the frame's input, the plug-in's updates, the game's skin and layout.
    void Frame(Action input = null)
    {
        Time.NextFrame();
        Guarded(input);
        foreach (var plugin in plugins) Guarded(plugin.UpdateComponents);
        world.Skin(panel.visualTree);
        world.Pictures(panel.visualTree);
        RunLayout.Lay(panel.visualTree);
        panel.Update();
    }

    // As the game does, an exception in a callback or an update is logged, and the frame goes on.
    static void Guarded(Action act)
    {
        try { act?.Invoke(); }
        catch (Exception error) { Console.WriteLine($"[Error  :runner] {error}"); }
    }

    string Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
        return $"frame {Time.frameCount}, {Time.unscaledTime:0.00} s";
    }

    // Shows a game screen in place of the one shown, or an overlay over it; the panel manager hears of each change.
    string ShowScreen(string name)
    {
        if (!world.Screens.TryGetValue(name, out var next)) return $"no screen {name}";
        if (!next.Overlay && shown != null) Close(shown);
        next.Document.rootVisualElement.style.display = DisplayStyle.Flex;
        if (!next.Overlay) shown = name;
        manager.Open(next.Id, name, null, null, null, RebindMethod.None);
        return $"screen {name}";
    }

    string Close(string name)
    {
        if (!world.Screens.TryGetValue(name, out var screen)) return $"no screen {name}";
        screen.Document.rootVisualElement.style.display = DisplayStyle.None;
        manager.Close(screen.Id);
        return $"closed {name}";
    }

    // The shown element of that name, or else of that text, or else holding that text: of those the pointer reaches
    // at their centre, the one it reaches closest (on it or inside it, else the nearest ancestor), the last in the tree
    // of equals. To be shown, an element need not be reached.
    VisualElement Found(string nameOrText, bool reached = true)
    {
        RunLayout.Lay(panel.visualTree);
        var shown = World.Tree(panel.visualTree).Where(Shown).ToList();
        return new Func<VisualElement, bool>[]
            {
                e => e.name == nameOrText,
                e => Plain(e) == nameOrText,
                e => Plain(e)?.Contains(nameOrText, StringComparison.OrdinalIgnoreCase) == true,
            }
            .Select(test => shown.Where(test).Select(e => (Element: e, Steps: reached ? Steps(e) : 0)).Where(m => m.Steps >= 0)
                .OrderBy(m => m.Steps).ThenByDescending(m => shown.IndexOf(m.Element)).FirstOrDefault().Element)
            .FirstOrDefault(e => e != null);
    }

    // How far up from the element the pointer at its centre lands: 0 on it or inside it, -1 off it.
    int Steps(VisualElement e)
    {
        var picked = panel.Pick(e.worldBound.center);
        for (var at = picked; at != null; at = at.hierarchy.parent)
            if (at == e) return 0;
        int steps = 0;
        for (var at = e; at != null; at = at.hierarchy.parent, steps++)
            if (at == picked) return steps;
        return -1;
    }

    static string Missing(string nameOrText) => $"no shown element \"{nameOrText}\"";

    // Where the pointer goes for "X,Y", as show prints positions: that point, where the topmost shown element under it
    // takes the pointer; else the centre of the shown element found by name or text.
    Vector2? PointOf(string what)
    {
        var at = what.Split(',');
        if (at.Length == 2 && float.TryParse(at[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            return new Vector2(x, y);
        return Found(what)?.worldBound.center;
    }

    static bool Shown(VisualElement e)
    {
        for (var at = e; at != null; at = at.hierarchy.parent)
            if (at.resolvedStyle.display == DisplayStyle.None || at.resolvedStyle.visibility == Visibility.Hidden) return false;
        return e.worldBound.width >= 1f && e.worldBound.height >= 1f;
    }

    static Vector3 At(Vector2 point) => new(point.x, point.y, 0f);

    static string Plain(VisualElement e) => (e as TextElement)?.text?.Replace("\u200B", "").Trim();

    // Moves the pointer: the mouse's position is y up from the screen's bottom, events' y down from the top.
    VisualElement MoveTo(Vector2 point)
    {
        Mouse.current.position.Set(new Vector2(point.x, Screen.height - point.y));
        var picked = panel.Pick(point);
        var under = new List<VisualElement>();
        for (var at = picked; at != null; at = at.hierarchy.parent) under.Add(at);
        foreach (var left in hovered.Where(e => !under.Contains(e))) left.Dispatch(new PointerLeaveEvent { position = At(point) });
        foreach (var entered in Enumerable.Reverse(under).Where(e => !hovered.Contains(e))) entered.Dispatch(new PointerEnterEvent { position = At(point) });
        hovered = under;
        picked?.Dispatch(new PointerMoveEvent { position = At(point) });
        return picked;
    }

    string Hover(Vector2 point)
    {
        VisualElement picked = null;
        Frame(() => picked = MoveTo(point));
        return picked == null ? $"over nothing at {point.x:0},{point.y:0}" : $"over {Line(picked)}";
    }

    string Click(string nameOrText, int button)
    {
        if (PointOf(nameOrText) is not { } point) return Missing(nameOrText);
        var picked = panel.Pick(point);
        if (picked == null) return Missing(nameOrText);
        var answer = $"{(button == 0 ? "clicked" : "right-clicked")} {Line(picked)}";
        Frame(() =>
        {
            MoveTo(point);
            Press(button, true);
            picked?.Dispatch(new PointerDownEvent { position = At(point), button = button });
        });
        Frame(() =>
        {
            Press(button, false);
            picked?.Dispatch(new PointerUpEvent { position = At(point), button = button });
            if (button == 0) picked?.Dispatch(new ClickEvent { position = At(point) });
        });
        return answer;
    }

    static void Press(int button, bool down) =>
        (button == 0 ? Mouse.current.leftButton : Mouse.current.rightButton).Set(down);

    // drag FROM to TO: pressed on the first, moved over in a few frames, released on the second.
    string Drag(string rest)
    {
        var ends = rest.Split(" to ", 2, StringSplitOptions.TrimEntries);
        if (ends.Length < 2) return "drag: say drag FROM to TO";
        if (PointOf(ends[0]) is not { } start) return Missing(ends[0]);
        if (PointOf(ends[1]) is not { } end) return Missing(ends[1]);
        VisualElement from = panel.Pick(start);
        Frame(() =>
        {
            MoveTo(start)?.Dispatch(new PointerDownEvent { position = At(start) });
            Press(0, true);
        });
        const int Steps = 5;
        for (int i = 1; i <= Steps; i++) Frame(() => MoveTo(Vector2.Lerp(start, end, i / (float)Steps)));
        VisualElement dropped = null;
        Frame(() =>
        {
            Press(0, false);
            (dropped = panel.Pick(end))?.Dispatch(new PointerUpEvent { position = At(end) });
        });
        return $"dragged {(from == null ? ends[0] : Line(from))} to {(dropped == null ? ends[1] : Line(dropped))}";
    }

    // A key pressed in one frame and released in the next; the keyboard knows Escape by name, others as any key.
    string Key(string name)
    {
        var keyboard = Keyboard.current;
        UnityEngine.InputSystem.Controls.ButtonControl key = name.Equals("escape", StringComparison.OrdinalIgnoreCase) ? keyboard.escapeKey : keyboard.anyKey;
        Frame(() => key.Set(true));
        Frame(() => key.Set(false));
        return $"key {name}";
    }

    // The shown tree, or the subtree of one element; the elements' own drawing runs first.
    string Show(string nameOrText)
    {
        RunLayout.Lay(panel.visualTree);
        panel.Repaint();
        var top = nameOrText.Length == 0 ? panel.visualTree : Found(nameOrText, reached: false);
        if (top == null) return Missing(nameOrText);
        var text = new StringBuilder();
        void Walk(VisualElement e, int depth)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return;
            text.Append(' ', depth * 2).AppendLine(Line(e));
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy.ElementAt(i), depth + 1);
        }
        Walk(top, 0);
        return text.ToString().TrimEnd();
    }

    // Type #name .classes [x,y wxh] "text", and the colours it is painted with.
    static string Line(VisualElement e)
    {
        var line = new StringBuilder(e.GetType().Name);
        if (!string.IsNullOrEmpty(e.name)) line.Append(" #").Append(e.name);
        foreach (var name in World.ClassesOf(e)) line.Append(" .").Append(name);
        var box = e.worldBound;
        line.Append(CultureInfo.InvariantCulture, $" [{box.x:0},{box.y:0} {box.width:0}x{box.height:0}]");
        if (Plain(e) is { Length: > 0 } text) line.Append(" \"").Append(text).Append('"');
        if (e.resolvedStyle.backgroundColor.a > 0f) line.Append(" back #").Append(ColorUtility.ToHtmlStringRGB(e.resolvedStyle.backgroundColor));
        if (e is SIGradient gradient && gradient.m_endColour.a > 0f)
            line.Append(" gradient #").Append(ColorUtility.ToHtmlStringRGB(gradient.m_startColour)).Append("-#").Append(ColorUtility.ToHtmlStringRGB(gradient.m_endColour));
        if (e is Image { image: { } picture }) line.Append(" picture ").Append(picture.name);
        if (e is TextElement && e.resolvedStyle.color.a > 0f) line.Append(" ink #").Append(ColorUtility.ToHtmlStringRGB(e.resolvedStyle.color));
        return line.ToString();
    }

    // A value of the data tree: a record's fields and a list's items, to the depth given.
    static string Describe(TypedValue value, int depth)
    {
        if (value == null) return null;
        var inside = value.IsNull ? null : value.Get();
        if (inside is Record record)
        {
            if (depth == 0) return "{…}";
            var fields = new List<string>();
            foreach (var field in record)
                fields.Add($"{PropertyIdentifierSet.Instance.GetInfo(new PropertyID(field.Key))?.Name ?? field.Key.ToString()}: {Describe(field.Value, depth - 1)}");
            return "{" + string.Join(", ", fields) + "}";
        }
        if (inside is InteropReference reference)
            return $"({Ids(reference)}) " + (reference.Fields is { } fields ? Describe(TypedValue.Create(fields), depth) : "");
        if (inside is Il2CppSystem.Collections.Generic.List<TypedValue> list)
            return depth == 0 ? $"[{list.Count}]" : "[" + string.Join(", ", Enumerable.Range(0, list.Count).Select(i => Describe(list[i], depth - 1))) + "]";
        return value.AsString() ?? "null";
    }

    // Every event the plug-in sent, in order: its id, the ids its target names, and its data.
    string Events()
    {
        var sent = GameSubsystems.Get<GameInteropSubsystem>().Sent;
        if (sent.Count == 0) return "no events sent";
        return string.Join(Environment.NewLine, sent.Select((e, i) =>
            $"{i + 1}: event {e.Event} to {Ids(e.Target)} with {Describe(e.Data, 1)}"));
    }

    static string Ids(InteropReference target)
    {
        var ids = target?.m_id;
        return ids == null ? "nothing" : string.Join(" ", Enumerable.Range(0, ids.Count).Select(i => $"{ids[i].ID}={ids[i].Value}"));
    }
}
