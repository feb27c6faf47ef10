/*
 * Handles the planner's squad mode, the session menu and drag-and-drop between session slots, plus
 * test hooks that drive the same paths. While IndividualReady is false, squad actions are dimmed
 * and their clicks only flash the foot note. Squad mode reads each team's calendar one team at a
 * time through a chained callback, then draws the player list. Drag works on pointer events caught
 * at the root: a press records a slot, movement past a threshold spawns a ghost and drop ring, and
 * release swaps two slots in the week's hand-edited array. Every edit calls WeekChanged and then
 * Saved, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace TrainingAssistant;

/// <summary>
/// The week-planner window, built in the game's own styles. The small pieces are
/// collected in GameUi.cs, where one edit reaches every screen.
/// </summary>
internal static partial class PlanWindow
{
    private static bool IndividualPreview => !IndividualReady;

    /// <summary>
    /// While previewing, the wrapped action is swapped for Nudge, so a click only flashes the foot
    /// note.
    /// </summary>
    private static Action OrNudge(Action act) => IndividualPreview ? Nudge : act;

    private static T Dimmed<T>(T element) where T : VisualElement
    {
        // Opacity drops only in preview; returning the element lets callers wrap it inline while
        // building.
        if (IndividualPreview) element.style.opacity = 0.55f;
        return element;
    }

    private static void Nudge()
    {
        // Uses the first Label under the squad foot; if the foot isn't drawn yet, nothing happens.
        if (squadFootHolder?.Q<Label>() is not { } note) return;
        note.style.color = Ui.GoldLight;
        // The note turns gold, then goes back to Ui.Mute after the 0.6 delay.
        GameData.After(0.6f, () => note.style.color = Ui.Mute);
    }

    public static void DevReady(bool on)
    {
        // Both flags take the same value, so passing false resets the flow and true skips straight
        // to a ready plan.
        current.Plan.UseSuggestion = on;
        calendarChosen = on;
        current.Ahead = null;
        page = Page.Plan;
        Redraw();
    }

    public static void DevFlow(string step, int index)
    {
        // Unknown steps do nothing; index is read only by "mark", which toggles that team's Marked
        // flag.
        switch (step)
        {
            case "suggestion": current.Plan.UseSuggestion = true; Saved(); break;
            case "calendar": calendarChosen = true; Saved(); break;
            case "mark": PlanOf(teams[index]).Marked = !PlanOf(teams[index]).Marked; Saved(); break;
            case "build": BuildPlan(); break;
            case "approve": ApproveSeason(); break;
            case "dismiss": DismissDialog(); break;
            case "apply":
                {
                    // Teams are collected before the dialog is dismissed, the open team among them as
                    // the dialog takes it, then applied to the list gathered at that point.
                    var those = teams.Where(Chosen).Select(t => data[t.UniqueId]).ToList();
                    DismissDialog();
                    ApplyTeams(those);
                    break;
                }
        }
    }

    /// <summary>
    /// Drops only the current week's hand edits, leaving other weeks untouched.
    /// </summary>
    public static void DevClearHand() { current.Plan.HandEdited.Remove(Key(Week)); current.Plan.WeekChanged(Key(Week)); Saved(); }

    /// <summary>
    /// The demonstration drives the drag logic directly — through the same helpers the
    /// real events call, and the same slot finding by bounds. One strip named by its day
    /// and slot, at its own center.
    /// </summary>
    public static void DevDrag(string step, int day, int slot)
    {
        // When no slot matches, the point is Vector2.zero, so the step acts on whatever lies at
        // the origin.
        var found = dragSlots.FirstOrDefault(s => s.Day == day && s.Slot == slot);
        var point = found?.Strip.worldBound.center ?? Vector2.zero;
        // The extra move is about 14 units away, past DragMove's 6-unit threshold, so the drag
        // really starts.
        if (step == "start") { DragDown(point); DragMove(point + new Vector2(10, 10)); }
        else if (step == "over") DragMove(point);
        else if (step == "drop") DragUp(point);
        TrainingAssistantPlugin.Logger.LogInfo(
            $"[Training] dev drag {step} {day} {slot}: slots {dragSlots.Count}, dragging {Dragging}, "
            + $"on {dropOn?.Day} {dropOn?.Slot}, week now {string.Join(" / ", DaysOf(Week).Select(d => string.Join(",", d)))}");
    }

    // ---------- squad mode ----------

    /// <summary>
    /// Squad mode's window: the players of every team, read once, with a speech row,
    /// a head, the list and a foot.
    /// </summary>
    private static void DrawIndividual()
    {
        card.Add(Bar(null));

        // Only teams that have data, first team first.
        var squads = teams.Where(t => data.ContainsKey(t.UniqueId))
            .OrderByDescending(t => t.FirstTeam).Select(t => data[t.UniqueId]).ToList();

        // A note replaces the list while any squad is unread (Lines null), or when every read came
        // back empty. "ReadingSquad" wins whenever any squad is still null, otherwise "ReadFailed"
        // shows.
        if (squads.Any(s => s.Lines == null) || squads.All(s => s.Lines.Count == 0))
        {
            var reading = squads.Any(s => s.Lines == null);
            var note = Ui.Column().Grow();
            note.style.alignItems = Align.Center;
            note.style.justifyContent = Justify.Center;
            note.Add(Ui.Text(Texts.Of(reading ? "ReadingSquad" : "ReadFailed"), 14, Ui.Dim));
            card.Add(note);
            // ReadSquads ignores repeat calls while a read is running, so redraws during reading
            // start no second chain.
            if (reading) ReadSquads(squads);
            return;
        }

        // A player listed in several teams is kept once, by Facts.Person, and the first occurrence
        // wins.
        squadLines = squads.SelectMany(s => s.Lines).GroupBy(l => l.Facts.Person)
            .Select(g => g.First()).ToList();
        focusPopup = null;

        var left = Ui.Column().Grow();
        {
            squadSpeech = Ui.Row();
            squadSpeech.style.minHeight = 66;
            Ui.Pad(squadSpeech, 10, 14, 10, 14);
            squadSpeech.style.borderBottomWidth = 1;
            squadSpeech.style.borderBottomColor = Ui.Line;
            left.Add(squadSpeech);
            var pane = Ui.Column().Grow();
            Ui.Pad(pane, 0, 14, 0, 14);
            squadHead = Ui.Row(height: 36);
            squadHead.style.paddingRight = SquadScrollBar;
            pane.Add(squadHead);
            // The scroller stays visible even when the list fits.
            squadList = ThinScroll().Grow();
            squadList.verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
            pane.Add(squadList);
            left.Add(pane);
        }
        card.Add(left);

        squadFootHolder = Ui.Box();
        card.Add(squadFootHolder);

        // The holders above must exist first; these fill them.
        FillSpeech();
        FillHead();
        FillList();
        FillFoot();
    }

    private static void ReadSquads(List<TeamData> squads)
    {
        // The flag keeps one read chain at a time and is cleared only when the chain passes the
        // last squad.
        if (squadsReading) return;
        squadsReading = true;
        // Each team's squad is read from the game's answer before the next one starts.
        new SquadReadRun { squads = squads, started = System.Diagnostics.Stopwatch.GetTimestamp() }.ReadFrom(0);
    }

    /// <summary>
    /// The tip for a session: the tactic's score for its area where it has one,
    /// otherwise a line for its kind.
    /// </summary>
    private static string Reason(int id)
    {
        // The cast to a nullable lets FirstOrDefault give null when no area matches or there is no
        // tactic, instead of a default score.
        var area = current.Tactic?.Areas.Where(a => (int)a.Area == id).Select(a => (AreaScore?)a).FirstOrDefault();
        // An Overall under 55 adds the weak tag; for example, 48 gets it and 55 does not.
        if (area is { } score)
            return Texts.Of("TipArea", score.Overall, MatchShare(score), score.Training)
                + (score.Overall < 55 ? " " + Texts.Of("TipWeak") : "");
        if (id == SessionCatalog.Recovery) return Texts.Of("TipRecovery");
        if (id == SessionCatalog.Rest) return Texts.Of("TipRest");
        // Groups not listed here give null, meaning no tip.
        return SessionCatalog.Get(id).Group switch
        {
            SessionGroup.Preparation => Texts.Of("TipPreparation"),
            SessionGroup.Development => Texts.Of("TipDevelopment"),
            SessionGroup.Physical => Texts.Of("TipPhysical"),
            _ => null,
        };
    }

    /// <summary>
    /// The menu of sessions for one slot, grouped under the game's headings, with the
    /// two weakest areas of the planned week tagged. A click that ends a drag opens nothing.
    /// </summary>
    private static void ChangeSession(int day, int slot, VisualElement strip)
    {
        // The click that follows a drop is swallowed once here and the flag cleared, so a drag
        // never opens the menu.
        if (dragJustEnded) { dragJustEnded = false; return; }
        var menu = Floating(strip, 264, 392);
        menu.name = "menu";
        menu.pickingMode = PickingMode.Position;
        Ui.Border(menu, Ui.Hex("#666666"), 1);
        Ui.Pad(menu, 4, 4, 4, 4);
        var list = ThinScroll();
        list.style.maxHeight = 380;
        list.style.flexShrink = 1;

        // Areas sort by Overall, then Training. With Overall 40, 40 and 70 and Training 30 and 20,
        // the 40/20 area comes first. Area numbers are later compared with session ids.
        var weakest = Planned(Week).Areas.OrderBy(a => a.Overall).ThenBy(a => a.Training)
            .Take(2).Select(a => (int)a.Area).ToList();
        // Preparation sessions are offered only in a week that has fixtures.
        var matchClose = FixturesOf(Week).Count > 0;
        var offered = SessionCatalog.All.Where(s => SessionCatalog.OfferedTo(s.Id, current.Team.AgeGroup)
            && (matchClose || s.Group != SessionGroup.Preparation)
            && !s.Name.EndsWith("(IM)", StringComparison.Ordinal)
            && s.Group != SessionGroup.Match
            && s.Id != SessionCatalog.Travel);

        // GroupBy keeps first-seen order, and every unlisted group shares the "GroupExtra"
        // heading.
        foreach (var group in offered.GroupBy(GroupName))
        {
            list.Add(Ui.Margin(Ui.Semi(group.Key.ToUpperInvariant(), 10.5f, Ui.Mute), 6, 0, 3, 7));
            foreach (var session in group)
            {
                var row = Ui.Row(height: 26);
                Ui.Pad(row, 0, 7, 0, 7);
                row.style.borderLeftWidth = 3;
                row.style.borderLeftColor = WeekView.ColorsOf(session.Id, false).Item1;
                Ui.Round(row, 3);
                row.Add(Ui.Margin(Ui.Icon(WeekView.IconClass(session.Id), 13), 0, 7, 0, 0));
                row.Add(Ui.Cut(Ui.Text(Texts.Session(session.Id), 12.5f, Ui.Plain).Grow()));
                if (weakest.Contains(session.Id))
                    row.Add(Ui.Margin(Ui.Text(Texts.Of("WeakestTag"), 10.5f, Ui.Lime), 0, 0, 0, 6));
                Ui.OnHover(row, inside => row.style.backgroundColor = inside ? Ui.ButtonHover : Color.clear);
                var id = session.Id;
                // Each row captures its own id, so a click writes that session into this slot of
                // the current week.
                Ui.OnClick(row, () => SetSession(day, slot, id));
                list.Add(row);
            }
        }
        menu.Add(list);
    }

    /// <summary>
    /// The game's scroll style with the scroller's side line and button strips removed.
    /// </summary>
    private static ScrollView ThinScroll()
    {
        var scroll = new ScrollView();
        var bar = scroll.verticalScroller;
        bar.style.width = SquadScrollBar;
        bar.style.borderLeftWidth = 0;
        bar.lowButton.style.display = DisplayStyle.None;
        bar.highButton.style.display = DisplayStyle.None;
        bar.slider.style.marginTop = 0;
        bar.slider.style.marginBottom = 0;
        // The tracker and dragger are found by their Unity class names anywhere under the slider.
        foreach (var piece in GameUi.Descendants(bar.slider))
        {
            if (piece.ClassListContains("unity-base-slider__tracker"))
            {
                piece.style.backgroundColor = Ui.Hex("#2b2b2b");
                Ui.Border(piece, Color.clear, 0);
            }
            if (piece.ClassListContains("unity-base-slider__dragger"))
            {
                piece.style.backgroundColor = Ui.OptionLine;
                Ui.Border(piece, Color.clear, 0);
                Ui.Round(piece, 3);
                piece.style.left = 1;
                piece.style.width = 6;
            }
        }
        return scroll;
    }

    /// <summary>
    /// The heading a session is listed under in the session menu.
    /// </summary>
    private static string GroupName(Session session) => Texts.Of(session.Group switch
    {
        SessionGroup.Tactical => "GroupTactical",
        SessionGroup.Preparation => "GroupPreparation",
        SessionGroup.Development => "GroupDevelopment",
        SessionGroup.Physical => "GroupPhysical",
        _ => "GroupExtra",
    });

    private static void SetSession(int day, int slot, int id)
    {
        var key = Key(Week);
        // Writes into the hand-edited week, creating it on first use, before the plan is told the
        // week changed.
        HandEditedWeek(key)[day][slot] = id;
        current.Plan.WeekChanged(key);
        Saved();
    }

    /// <summary>
    /// True only between StartDrag and StopDrag.
    /// </summary>
    private static bool Dragging => dragGhost != null;

    /// <summary>
    /// Every strip that can be dragged, with its own day and slot. Days already past
    /// are left out.
    /// </summary>
    private static void ListDragSlots(DateOnly week, int[][] days, List<(int, VisualElement)> strips)
    {
        // Strips arrive three per day in order, so index i is day i/3 and slot i%3; for example,
        // i=7 is day 2, slot 1.
        dragSlots.Clear();
        for (var i = 0; i < strips.Count; i++)
        {
            var (id, ve) = strips[i];
            var day = i / 3;
            // Session 402 never drags, and neither does any day holding 500.
            if (id == SessionCatalog.Travel) continue;
            if (days[day].Contains(SessionCatalog.Match)) continue;
            // Days on or before today are skipped by date: week start plus the day offset.
            if (week.AddDays(day) <= today) continue;
            dragSlots.Add(new DragSlot(day, i % 3, id, ve));
        }
    }

    /// <summary>
    /// The slot under a point, judged by its world bounds. Only slots still drawn on screen.
    /// </summary>
    private static DragSlot SlotAt(Vector2 point) =>
        dragSlots.FirstOrDefault(slot => slot.Strip.panel != null && slot.Strip.worldBound.Contains(point));

    /// <summary>
    /// Drag between session slots: press a slot, drag it over another, drop to swap.
    /// </summary>
    private static void HookDrag(VisualElement root)
    {
        // Trickle-down lets the root see presses before the strips' own handlers. ConvertDelegate
        // wraps the managed lambdas for Il2Cpp, and only the left button presses.
        root.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(new Action<PointerDownEvent>(e =>
        {
            if (e.button == 0) DragDown(e.position);
        })), TrickleDown.TrickleDown);
        root.RegisterCallback<PointerMoveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerMoveEvent>>(new Action<PointerMoveEvent>(e => DragMove(e.position))), TrickleDown.TrickleDown);
        root.RegisterCallback<PointerUpEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerUpEvent>>(new Action<PointerUpEvent>(e => DragUp(e.position))), TrickleDown.TrickleDown);
    }

    private static void DragDown(Vector2 point)
    {
        // Any leftover drag is cleared before a new press is judged.
        StopDrag();
        dragJustEnded = false;
        // With a modal, an open menu or a busy writer, pressed stays null, so moves and release do
        // nothing.
        if (modal != null || floating?.name == "menu" || WeekWriter.Busy) return;
        pressed = SlotAt(point);
        pressedAt = point;
    }

    private static void DragMove(Vector2 point)
    {
        if (pressed == null) return;
        if (!Dragging)
        {
            // Under 6 units from the press, nothing happens, so a plain click stays a click.
            if ((point - pressedAt).magnitude < DragStartsAfter) return;
            StartDrag();
        }
        // Subtracting the grab offset keeps the ghost under the pointer where it was grabbed.
        var local = card.WorldToLocal(point - grabbedAt);
        dragGhost.style.left = local.x;
        dragGhost.style.top = local.y;

        var on = SlotAt(point);
        // Hovering the pressed slot itself gives no target.
        dropOn = on == pressed ? null : on;
        dropRing.style.display = dropOn == null ? DisplayStyle.None : DisplayStyle.Flex;
        if (dropOn == null) return;
        // The ring sits 2 units outside each edge, hence the +4 on width and height.
        var mark = card.WorldToLocal(dropOn.Strip.worldBound.position);
        dropRing.style.left = mark.x - 2;
        dropRing.style.top = mark.y - 2;
        dropRing.style.width = dropOn.Strip.layout.width + 4;
        dropRing.style.height = dropOn.Strip.layout.height + 4;
    }

    private static void DragUp(Vector2 point)
    {
        if (!Dragging) { pressed = null; return; }
        // A last move updates dropOn at the release point.
        DragMove(point);
        // Both slots are copied because StopDrag clears them.
        var from = pressed;
        var to = dropOn;
        StopDrag();
        // Marks the drop so the click that follows doesn't open the session menu.
        dragJustEnded = true;
        if (to != null) SwapSessions(from, to);
    }

    /// <summary>
    /// The strip itself follows the pointer: a ghost of it in the card's own styles,
    /// held where it was grabbed. The real one fades in place rather than moving.
    /// </summary>
    private static void StartDrag()
    {
        HideFloating();
        var source = pressed.Strip;
        // Offset of the press inside the strip, reused for every ghost move.
        grabbedAt = pressedAt - source.worldBound.position;
        // Saved so StopDrag can restore the strip's own opacity.
        pressedOpacity = source.resolvedStyle.opacity;
        source.style.opacity = 0.35f;

        dropRing = Ui.Box();
        dropRing.style.position = Position.Absolute;
        dropRing.style.display = DisplayStyle.None;
        Ui.Border(dropRing, Ui.GoldLight, 2);
        Ui.Round(dropRing, 6);
        card.Add(dropRing);

        dragGhost = WeekView.Strip(pressed.Id, false, new WeekView.StripOptions { Height = source.layout.height });
        dragGhost.style.position = Position.Absolute;
        dragGhost.style.width = source.layout.width;
        dragGhost.style.backgroundColor = Ui.ScreenBack;
        Ui.Round(dragGhost, 4);
        card.Add(dragGhost);
    }

    private static void StopDrag()
    {
        // Only a started drag changed the strip's opacity, so only then is it restored.
        if (Dragging && pressed?.Strip != null) pressed.Strip.style.opacity = pressedOpacity;
        dragGhost?.RemoveFromHierarchy();
        dropRing?.RemoveFromHierarchy();
        dropRing = null;
        dragGhost = null;
        dropOn = null;
        pressed = null;
    }

    private static void SwapSessions(DragSlot from, DragSlot to)
    {
        var key = Key(Week);
        var hand = HandEditedWeek(key);
        // Uses the ids captured when the slots were listed; all other slots keep their values.
        hand[from.Day][from.Slot] = to.Id;
        hand[to.Day][to.Slot] = from.Id;
        current.Plan.WeekChanged(key);
        Saved();
    }

    /// <summary>
    /// The hand-edited sessions for a week, seven days of three slots, created empty
    /// (-1 each) the first time it is asked for.
    /// </summary>
    private static int[][] HandEditedWeek(string key)
    {
        if (!current.Plan.HandEdited.TryGetValue(key, out var days))
            current.Plan.HandEdited[key] = days = Enumerable.Range(0, 7).Select(_ => new[] { -1, -1, -1 }).ToArray();
        return days;
    }

}
