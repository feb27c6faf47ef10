/*
 * Finds and inspects elements in the game's UI Toolkit panels. Every lookup goes through
 * KeptRoots, which keeps the root elements of all UI documents for 30 seconds of unscaled time. It
 * rebuilds them sooner if a root has left its panel or ForgetRoots has cleared the list. Find,
 * Named, WithClass and FindOnTop search those roots in the order they were found, so for single
 * lookups the first root holding a match wins. IsShown and IsOnTop narrow matches to elements the
 * player can actually see, and Describe sums up an element on one line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

// Queries against the game's UI Toolkit visual tree.
internal static class GameUi
{
    /// <summary>
    /// Null means nothing is cached; rootsUntil is in unscaled seconds, so changing the game's time
    /// scale does not stretch the caching time.
    /// </summary>
    static List<VisualElement> keptRoots;
    static float rootsUntil;
    const float RootsKeptFor = 30f;

    public static IEnumerable<VisualElement> Children(VisualElement element)
    {
        var hierarchy = element.hierarchy;
        for (int i = 0; i < hierarchy.childCount; i++)
            yield return hierarchy.ElementAt(i);
    }

    /// <summary>
    /// Walks the tree depth-first, parent before children, using a stack. Children are pushed in
    /// order, so the last child of each element is visited first.
    /// </summary>
    public static IEnumerable<VisualElement> Descendants(VisualElement root)
    {
        var pending = new Stack<VisualElement>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var element = pending.Pop();
            yield return element;
            foreach (var child in Children(element)) pending.Push(child);
        }
    }

    // The root of every UI document in the scene.
    public static IEnumerable<VisualElement> Roots()
    {
        // The search returns plain engine objects, so each one is cast back to UIDocument.
        // Documents without a root element are skipped.
        foreach (var document in UnityEngine.Object.FindObjectsByType(
                     Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
        {
            var ui = document.TryCast<UIDocument>();
            var root = ui?.rootVisualElement;
            if (root != null) yield return root;
        }
    }

    // Finding every document is costly, so the roots are kept for a while,
    // as long as each of them is still attached to a panel.
    public static List<VisualElement> KeptRoots()
    {
        // Reuse needs all three conditions: a list exists, the time has not run out, and no root
        // has lost its panel.
        if (keptRoots != null && Time.unscaledTime < rootsUntil &&
            keptRoots.TrueForAll(r => r.panel != null))
            return keptRoots;
        var start = Stopwatch.GetTimestamp();
        // The collection expression runs the whole enumeration at once, so the cached list does
        // not repeat the costly search.
        keptRoots = [..Roots()];
        DevTools.Note("roots", start);
        rootsUntil = Time.unscaledTime + RootsKeptFor;
        return keptRoots;
    }

    // The next lookup finds the documents again.
    public static void ForgetRoots() => keptRoots = null;

    /// <summary>
    /// Returns the first match in the first root that has one. A null className does not narrow the
    /// search.
    /// </summary>
    public static VisualElement Find(string name, string className = null)
    {
        foreach (var root in KeptRoots())
        {
            var found = root.Q(name, className);
            if (found != null) return found;
        }
        return null;
    }

    public static List<VisualElement> Named(string name) => Queried(name, null);

    public static List<VisualElement> WithClass(string className) =>
        Queried(null, className);

    /// <summary>
    /// A null name or class leaves that criterion out of the query, so Named and WithClass each
    /// filter on one criterion alone. Matches from all roots are joined in root order.
    /// </summary>
    static List<VisualElement> Queried(string name, string className)
    {
        var found = new List<VisualElement>();
        foreach (var root in KeptRoots())
        {
            var matches = root.Query(name, className).ToList();
            for (int i = 0; i < matches.Count; i++)
                found.Add(matches[i]);
        }
        return found;
    }

    // A name can occur more than once; take the element that is shown and
    // not covered by another one.
    public static VisualElement FindOnTop(string name)
    {
        foreach (var root in KeptRoots())
        {
            var matches = root.Query(name).ToList();
            for (int i = 0; i < matches.Count; i++)
                if (matches[i] is { } e && IsShown(e) && IsOnTop(e)) return e;
        }
        return null;
    }

    public static string TextOf(VisualElement element) =>
        element.TryCast<TextElement>()?.text?.Trim();

    /// <summary>
    /// Unlike the other helpers this never throws. If the classes cannot be read as an Il2Cpp list,
    /// an empty list is returned.
    /// </summary>
    public static List<string> Classes(VisualElement element)
    {
        var names = new List<string>();
        try
        {
            var il2Cpp = element.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            if (il2Cpp != null)
                for (int i = 0; i < il2Cpp.Count; i++) names.Add(il2Cpp[i]);
        }
        catch
        {
        }
        return names;
    }

    public static bool IsOnTop(VisualElement element)
    {
        // Picks the topmost element under the centre of the element's box and walks up from it.
        // The element counts as on top when the picked element is the element itself or one of its
        // descendants. Native pointers are compared because two interop wrappers can stand for the
        // same element. Without a panel the probe is null and the answer is false.
        var probe = element?.panel?.Pick(element.worldBound.center);
        for (VisualElement e = probe; e != null; e = e.hierarchy.parent)
            if (e.Pointer == element.Pointer) return true;
        return false;
    }

    public static string Describe(VisualElement element)
    {
        var text = new StringBuilder(element.GetIl2CppType().Name);
        if (!string.IsNullOrEmpty(element.name)) text.Append(" #").Append(element.name);
        var classes = Classes(element);
        if (classes.Count > 0) text.Append(" .").Append(string.Join(" .", classes));
        Rect box = element.layout;
        // For example, a 120 by 30 box at 10,5 adds " [120x30 at 10,5]".
        text.Append($" [{box.width:0}x{box.height:0} at {box.x:0},{box.y:0}]");
        var label = TextOf(element);
        if (!string.IsNullOrEmpty(label))
            text.Append(" \"").Append(label.Length > 30 ? label[..30] + "..." : label).Append('"');
        return text.ToString();
    }

    public static bool IsShown(VisualElement element)
    {
        if (element?.panel == null) return false;
        // Any hidden ancestor hides the element. Opacity is checked for each element on its own,
        // not multiplied down the chain.
        for (var e = element; e != null; e = e.hierarchy.parent)
        {
            var style = e.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden ||
                style.opacity < 0.05f) return false;
        }
        Rect box = element.worldBound;
        // Before layout the width can be NaN, so the element counts as not shown until it has a
        // real size of at least one pixel each way.
        return !float.IsNaN(box.width) && box.width >= 1 && box.height >= 1;
    }
}
