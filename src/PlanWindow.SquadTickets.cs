/*
 * Builds the interactive parts of the squad table: the setting cells, the focus dropdown, the
 * footer and the apply run. Clicking a changed cell toggles that setting in the line's Marked set
 * and repaints the cell, speech, head and foot. Picking a dropdown option changes FocusWanted
 * instead, and drops the focus mark when the choice no longer differs. The methods share static
 * state (squadLines, squadApplying, notice, focusPopup, card). ApplySquad snapshots the marked
 * values, then writes one team at a time through callbacks, moving to the next team only after the
 * previous one answers, and reads the squads back. A few Dev methods drive the same paths for checks.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static TrainingAssistant.Ui;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>Paints one cell of the squad table — "no change" in the manager's own grey, the plan in gold, and for focus the row's expand arrow.</summary>
    private static void FillTicket(PlayerLine line, TrainingSetting setting)
    {
        // The holder is emptied and rebuilt on every call, so the click handlers below can call
        // FillTicket again to repaint just this one cell.
        var holder = line.Tickets[setting];
        holder.Clear();
        // The arrow is shown only on the focus cell, only when the player can take a focus and has
        // ranked choices, and in both the unchanged and the changed form of the cell.
        var hasArrow = setting == TrainingSetting.Focus && line.Facts.CanFocus && line.Ranked.Count > 0;
        var ticket = Grow(Row(), 1f);
        // An unchanged setting becomes a plain grey label with no checkbox and no click handler,
        // so it can never be marked from here.
        if (!line.Changes(setting))
        {
            Pad(ticket, right: 7, left: 10);
            ticket.Add(Cut(Grow(Text(line.Now(setting), 12, Hex("#6f7378")), 1f)));
            if (hasArrow)
                ticket.Add(Margin(FocusArrow(line, ticket), left: 6));
            holder.Add(ticket);
            return;
        }
        var on = line.IsMarked(setting);
        Pad(ticket, right: 7, left: 10);
        Round(ticket, 5);
        Border(ticket, on ? Gold : Hex("#4a4a44"));
        ticket.style.backgroundColor = on ? Faded(Gold, .14f) : Hex("#252525");
        var body = Grow(Column(), 1f);
        body.style.justifyContent = Justify.Center;
        ticket.tooltip = $"{TicketReason(line, setting)} {line.Shown(setting)}";
        body.Add(Cut(Text(TicketReason(line, setting), 11.5f, on ? Hex("#cfc9a8") : Hex("#a9adb3"))));
        var valueRow = Row();
        valueRow.Add(Cut(Semi(line.Shown(setting), 13, on ? GoldLight : Hex("#d9d6c4"))));
        if (setting == TrainingSetting.Focus)
        {
            // FirstOrDefault gives null when FocusWanted matches none of the player's focuses; the
            // chip is drawn only when HeaviestAttribute returns a RoleAttribute.
            var heaviest = IndividualRules.HeaviestAttribute(line.Facts.Focuses.FirstOrDefault(f => f.Name == line.FocusWanted), line.Facts.Attributes);
            if (heaviest is RoleAttribute attribute)
            {
                var chip = Row(default, 15);
                chip.style.flexShrink = 0;
                Pad(chip, right: 5, left: 5);
                Round(chip, 2);
                chip.style.backgroundColor = AttributeHeat(attribute.Value);
                // Category 2 uses the KeyChip text and any other category uses the PreferableChip
                // text.
                chip.Add(Text(Texts.Of(attribute.Category == 2 ? "KeyChip" : "PreferableChip", attribute.Name, attribute.Value), 11, White));
                valueRow.Add(Margin(chip, left: 8));
            }
        }
        body.Add(valueRow);
        ticket.Add(body);
        if (hasArrow)
            ticket.Add(Margin(FocusArrow(line, ticket), left: 6));
        var box = Row(16, 16);
        box.style.flexShrink = 0;
        box.style.justifyContent = Justify.Center;
        Round(box, 8);
        Border(box, on ? Gold : Hex("#777777"));
        if (on)
        {
            box.style.backgroundColor = Gold;
            box.Add(Text("✓", 10, Hex("#191919"), true));
        }
        ticket.Add(Margin(Dimmed(box), left: 6));
        // Remove returns false when the setting was not marked, and the setting is then added, so
        // each click flips it. The speech, head and foot are repainted too because their counts
        // read Marked.
        OnClick(ticket, OrNudge(() =>
        {
            if (!line.Marked.Remove(setting))
                line.Marked.Add(setting);
            FillTicket(line, setting);
            FillSpeech();
            FillHead();
            FillFoot();
        }));
        // Hover is wired only outside preview. On leaving, the border returns to the colour that
        // matches the on state captured when the cell was filled, and each toggle refills the
        // cell.
        if (!IndividualPreview)
            OnHover(ticket, inside => Border(ticket, inside ? Hex("#8a7a2c") : on ? Gold : Hex("#4a4a44")));
        holder.Add(ticket);
    }

    /// <summary>The manager record's colouring, with the pill's grey.</summary>
    private static VisualElement RatingPill(double? rating, float width, float height, float size)
    {
        // The lifted comparison with null is false, so null, zero and negative ratings all get the
        // grey. For example, 7.4 falls in the second band and 5.9 in the last one.
        var color = !(rating > 0) ? Hex("#666666") : rating >= 8 ? Hex("#59c94c") : rating >= 7 ? Hex("#b5c93a") : rating >= 6 ? Hex("#9a9a9a") : Hex("#d9423c");
        var pill = Row(width, height);
        pill.style.justifyContent = Justify.Center;
        pill.style.backgroundColor = color;
        Round(pill, height / 2);
        // The same rule shows a dash for null or non-positive ratings; otherwise one decimal is
        // shown, so 6 becomes "6.0".
        pill.Add(Text(rating is > 0 ? rating.Value.ToString("0.0") : "-", size, Hex("#10240f"), true));
        return pill;
    }

    /// <summary>The chevron a focus cell carries — opens the player's ranked focuses.</summary>
    private static VisualElement FocusArrow(PlayerLine line, VisualElement ticket)
    {
        var arrow = Dimmed(Row(18, 20));
        arrow.style.flexShrink = 0;
        arrow.style.justifyContent = Justify.Center;
        arrow.style.backgroundColor = Hex("#3d3d3a");
        Round(arrow, 3);
        arrow.Add(Icon("ui-concepts-chevron-down_small", 12));
        OnClick(arrow, OrNudge(() => OpenFocusPopup(line, ticket)));
        return arrow;
    }

    private static void CloseFocusPopup()
    {
        // The field holds the blocker, and the popup is its child, so this removes both.
        focusPopup?.RemoveFromHierarchy();
        focusPopup = null;
    }

    /// <summary>The manager's own dropdown shape — the player's three best focuses, their attributes, and the selected one marked.</summary>
    private static void OpenFocusPopup(PlayerLine line, VisualElement ticket)
    {
        // Any open popup is closed first, so at most one exists at a time.
        CloseFocusPopup();
        // The blocker stretches over the whole card with zero insets, so a click anywhere outside
        // the popup closes it.
        var blocker = Box();
        blocker.style.position = Position.Absolute;
        blocker.style.left = blocker.style.right = blocker.style.top = blocker.style.bottom = 0;
        OnClick(blocker, CloseFocusPopup);
        var popup = Column(400);
        popup.style.position = Position.Absolute;
        popup.style.backgroundColor = Hex("#2b2b2b");
        Border(popup, Hex("#777777"));
        Round(popup, 6);
        Pad(popup, 8, 8, 3, 8);
        // The ticket's corners are converted from world coordinates into the card's local space
        // because the popup is absolutely positioned inside the card.
        var anchor = card.WorldToLocal(new Vector2(ticket.worldBound.xMin, ticket.worldBound.yMin));
        var below = card.WorldToLocal(new Vector2(ticket.worldBound.xMin, ticket.worldBound.yMax));
        popup.style.left = anchor.x;
        // If the ticket's bottom edge sits in the lower half of the card, the popup opens upward,
        // 4 above the ticket's top. With a card height of 600 and anchor.y of 380, bottom is 600 −
        // 380 + 4 = 224. Otherwise it opens 4 below the ticket.
        if (below.y > card.layout.height / 2)
            popup.style.bottom = card.layout.height - anchor.y + 4;
        else
            popup.style.top = below.y + 4;
        popup.Add(Margin(Cut(Text(Texts.Of("FocusOf", line.Facts.Name), 11.5f, Dim)), bottom: 5));
        // Only the first three ranked choices are listed; the second tuple element is ignored.
        foreach (var (choice, _) in line.Ranked.Take(3))
            popup.Add(Margin(FocusOption(line, choice), bottom: 5));
        // The popup gets its own click handler, separate from the blocker's close handler.
        OnClick(popup, () => { });
        blocker.Add(popup);
        card.Add(blocker);
        focusPopup = blocker;
    }

    private static VisualElement FocusOption(PlayerLine line, FocusChoice choice)
    {
        // The highlight follows the wanted focus, while the label at 156 marks the player's
        // current focus; the two can differ.
        var on = choice.Name == line.FocusWanted;
        var option = Filled(on ? Faded(Gold, .10f) : Hex("#222222"));
        Border(option, on ? GoldLight : Hex("#3a3a3a"));
        Round(option, 4);
        Pad(option, 5, 8, 5, 8);
        var header = Row();
        header.Add(Grow(Cut(Semi(choice.Name, 12.5f, White)), 1f));
        if (choice.Name == line.Facts.Focus)
            header.Add(Text(Texts.Of("CurrentFocus"), 10.5f, Dim));
        option.Add(header);
        var attributes = Row();
        attributes.style.flexWrap = Wrap.Wrap;
        foreach (var name in choice.Attributes)
        {
            // The nullable cast makes a missing attribute come out as null, which gives a grey
            // chip showing only the name.
            var attribute = line.Facts.Attributes.Where(a => a.Name == name).Select(a => (RoleAttribute?)a).FirstOrDefault();
            var chip = Row(default, 16);
            Pad(chip, right: 5, left: 5);
            Round(chip, 3);
            chip.style.marginTop = chip.style.marginRight = 3;
            // Categories 2 and 1 have their own backgrounds; any other category, or a missing
            // attribute, is grey.
            chip.style.backgroundColor = attribute?.Category switch
            {
                2 => Hex("#1d4a31"),
                1 => Hex("#1e3a60"),
                _ => Hex("#333333"),
            };
            chip.Add(Text(attribute is RoleAttribute found ? $"{name} {found.Value}" : name, 10.5f, Hex("#dfe6ee")));
            attributes.Add(chip);
        }
        option.Add(attributes);
        OnClick(option, () =>
        {
            // Choosing an option does not mark it. If the choice equals the current focus, Changes
            // turns false and the mark is dropped, so an unchanged setting never stays marked.
            line.FocusWanted = choice.Name;
            if (!line.Changes(TrainingSetting.Focus))
                line.Marked.Remove(TrainingSetting.Focus);
            CloseFocusPopup();
            FillTicket(line, TrainingSetting.Focus);
            FillSpeech();
            FillHead();
            FillFoot();
        });
        return option;
    }

    private static void FillFoot()
    {
        squadFootHolder.Clear();
        // changes counts marked settings across all lines, while players counts lines with at
        // least one mark.
        var changes = squadLines.Sum(l => TrainingSettings.Count(l.IsMarked));
        var players = squadLines.Count(l => l.AnyMarked);
        // The first matching status wins, in this order: preview, applying, no human-controlled
        // team, nothing marked, then the counts with singular and plural wording.
        var status = IndividualPreview
            ? Texts.Of("IndPreview")
            : squadApplying
                ? Texts.Of("ApplyingPlayers")
                : !squadLines.Any(l => l.Team.Team.HumanControlled)
                    ? Texts.Of("FootAssistant")
                    : changes == 0
                        ? Texts.Of("IndHint")
                        : Texts.Of("IndCount", changes == 1 ? Texts.Of("ChangeOne") : Texts.Of("Changes", changes), players == 1 ? Texts.Of("PlayerOne") : Texts.Of("Players", players));
        var foot = Foot(status);
        foot.Add(Dimmed(GreyButton(Texts.Of("Cancel"), OrNudge(() =>
        {
            // Cancel does nothing during an apply. Otherwise it clears every mark and the notice,
            // then repaints all tickets.
            if (squadApplying)
                return;
            foreach (var line in squadLines)
                line.Marked.Clear();
            notice = null;
            FillAllTickets();
        }))));
        // The label is singular for 1, plural for more and the "none" text for 0. The button is
        // enabled in preview, or when something is marked and no apply is running.
        foot.Add(Margin(Dimmed(GreenButton(changes switch { 1 => Texts.Of("ApplyChangeOne"), > 0 => Texts.Of("ApplyChanges", changes), _ => Texts.Of("ApplyPlayersNone") }, OrNudge(ApplySquad), IndividualPreview || changes > 0 && !squadApplying)), left: 10));
        squadFootHolder.Add(foot);
    }

    /// <summary>Applies every marked setting, team by team.</summary>
    private static void ApplySquad()
    {
        if (squadApplying)
            return;
        var selected = squadLines.Where(l => l.AnyMarked).ToList();
        if (selected.Count == 0)
            return;
        // The flag is set before the footer is repainted, so the footer shows the applying status
        // and ApplySquad cannot start again.
        squadApplying = true;
        notice = null;
        FillFoot();
        // The wanted values are captured up front, keyed by Person, so marks changed during the
        // run don't alter what is written. ToDictionary throws if two selected lines share a
        // Person.
        var asked = selected.ToDictionary(l => l.Facts.Person, l => (FocusWanted: l.MarkedWanted(TrainingSetting.Focus), RoleIn: l.MarkedWanted(TrainingSetting.RoleIn), RoleOut: l.MarkedWanted(TrainingSetting.RoleOut), Intensity: l.MarkedWanted(TrainingSetting.Intensity)));
        // There is one group per team; written keeps those teams for the read-back at the end.
        var byTeam = selected.GroupBy(l => l.Team).ToList();
        var written = byTeam.Select(g => g.Key).ToList();
        // Each team is written after the one before it answers; then the squads are read back and
        // the notice says how many players took what was asked.
        new IndividualRun { asked = asked, answered = new(), written = written, byTeam = byTeam }.ApplyFrom(0);
    }

    /// <summary>Shows the first team's first ten player photos at two sizes, then removes them after the given seconds.</summary>
    public static void DevPhotos(VisualElement over, float seconds)
    {
        var root = over?.panel?.visualTree;
        // This needs a panel to attach to and the window to be closed.
        if (root == null || IsOpen)
        {
            TrainingAssistantPlugin.Logger.LogInfo("[Training] dev photos: no panel, or the window is open");
            return;
        }
        // It uses the first team flagged FirstTeam; LINQ's First throws if there is none.
        GameRead.ReadTeams(list => GameRead.Squad(list.First(t => t.FirstTeam), squad =>
        {
            if (squad == null)
                return;
            var strip = Row();
            strip.style.position = Position.Absolute;
            strip.style.left = 300;
            strip.style.top = 120;
            strip.style.backgroundColor = PanelBack;
            Pad(strip, 8, 8, 8, 8);
            foreach (var player in squad.Players.Take(10))
            {
                // Each of the first ten players appears twice, at sizes 28 and 44.
                strip.Add(Margin(PlayerPhotos.For(player.Person, player.Reference, 28), right: 8));
                strip.Add(Margin(PlayerPhotos.For(player.Person, player.Reference, 44), right: 12));
            }
            root.Add(strip);
            // After the given seconds, the photo count is logged, then the strip is removed and
            // the photos are released.
            GameData.After(seconds, () =>
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev photos: {PlayerPhotos.DevCount()}");
                strip.RemoveFromHierarchy();
                PlayerPhotos.Release();
            });
        }));
    }

    /// <summary>Marks every setting that would change for the named player.</summary>
    public static void DevMark(string name)
    {
        // This takes the first line whose name matches exactly; an unknown name does nothing.
        var line = squadLines.FirstOrDefault(l => l.Facts.Name == name);
        if (line == null)
            return;
        // Only settings that would change are marked, which is the same rule that lets a cell be
        // clicked.
        foreach (var setting in TrainingSettings)
            if (line.Changes(setting))
                line.Marked.Add(setting);
        FillAllTickets();
    }
    /// <summary>Writes the given settings for the named player directly; empty values stay unchanged.</summary>
    public static void DevSet(string name, string focus, string roleIn, string roleOut, string intensity)
    {
        var line = squadLines.FirstOrDefault(l => l.Facts.Name == name);
        // Or turns null or empty text into null before it is passed to the writer.
        string Or(string text) => string.IsNullOrEmpty(text) ? null : text;
        if (line == null)
        {
            TrainingAssistantPlugin.Logger.LogInfo("[Training] dev set: no " + name);
            return;
        }
        // This writes directly, skipping marks, progress and reload, and only logs how many events
        // were sent.
        IndividualWriter.Apply(line.Team.Team, new[] { new IndividualWriter.Wanted(line.Facts.Reference, Or(focus), Or(roleIn), line.Place?.Position ?? 0, Or(roleOut), Or(intensity)) }, sent => TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev set {name}: {sent} events sent"));
    }

    /// <summary>Switches to the individual page.</summary>
    public static void DevIndividual()
    {
        // The page is switched first so that Redraw builds the individual page.
        page = Page.Individual;
        Redraw();
    }
}
