/*
 * Builds the planner window's controls as UI Toolkit elements: the week summary, page tabs, season
 * strip, fixture band, week picker, reasoning steps, option buttons and small icons. Each method
 * returns a new element for the caller to place. Drawing reads shared static state such as
 * selected, comparing, page, bandWeek, current and weeks. Click handlers write that state and then
 * call Redraw, which rebuilds the window from it. Handlers that move to another week always clear
 * comparing first, and page tabs and season-strip clicks do nothing while WeekWriter.Busy is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

static partial class PlanWindow
{
    /// The line above the gold panel. It is the week's state in a sentence:
    /// the harvest level, or the chosen objective and the week's type.
    static VisualElement WeekSummary(Objective objective, CalendarType type)
    {
        var row = Ui.Row(height: 20);
        row.style.marginLeft = 10f;
        row.style.paddingLeft = 14f;
        row.style.borderLeftWidth = 1f;
        row.style.borderLeftColor = Ui.Hex("#444444");

        // The Monday of today's week decides whether the label reads as this week or as a named
        // week.
        var thisWeek = SeasonRules.MondayOf(today);
        row.Add(Ui.Margin(Ui.Text(Week == thisWeek
                                      ? Texts.Of("ThisWeek")
                                      : Texts.Of("SummaryWeek", WeekView.DayMonth(Week)),
                                  12.5f, Ui.Dim), right: 7));

        // Once a harvest level is set it replaces the objective and the week type; a youth team
        // always shows level A, whatever level is stored.
        if (Harvest != HarvestLevel.None)
        {
            row.Add(Ui.Text(HarvestName(IsYouth ? HarvestLevel.A : Harvest), 12.5f, Ui.White));
        }
        else
        {
            // Youth teams have no objective, so only the week type is shown for them.
            if (!IsYouth)
            {
                var name = Texts.Of(objective.ToString());
                // When the plan follows the suggestion, the objective's name is wrapped in the
                // suggestion text rather than shown bare.
                row.Add(Ui.Text(current.Plan.UseSuggestion
                                    ? Texts.Of("SuggestedObjective", name) : name,
                                12.5f, Ui.White));
                row.Add(Ui.Margin(Ui.Text("·", 12.5f, Ui.Dim),
                                  left: 8, right: 8));
            }
            var dot = Ui.Box(9, 9, WeekView.TypeColor(type));
            Ui.Round(dot, 2);
            row.Add(Ui.Margin(dot, right: 5));
            row.Add(Ui.Text(WeekView.TypeName(type), 12.5f, Ui.White));
        }

        // This is today's Monday's position in weeks, or -1 when today falls outside the listed
        // weeks. For example, with three listed Mondays and today inside the second week, weekNow
        // is 1.
        var weekNow = weeks.ToList().IndexOf(thisWeek);
        // The way back is offered only when another week is showing and today's week can actually
        // be selected.
        if (Week != thisWeek && weekNow >= 0)
        {
            row.Add(Ui.Margin(Ui.TintedButton(Texts.Of("BackToThisWeek"), () =>
            {
                selected = weekNow;
                comparing = false;
                Redraw();
            }, height: 24, fontSize: 11.5f), left: 12f));
        }
        return row;
    }

    // ----------------------------------------------------------------------
    // Controls
    // ----------------------------------------------------------------------

    static void OpenPage(Page wanted)
    {
        // One piece of work at a time: no switching page while a week is
        // being written.
        if (WeekWriter.Busy)
        {
            return;
        }
        comparing = false;
        // Opening the page that is already open acts as a toggle and returns to the Plan page.
        page = page == wanted ? Page.Plan : wanted;
        Redraw();
    }

    static VisualElement SoonPill()
    {
        var pill = Ui.Row(height: 18);
        Ui.Pad(pill, 0, 7, 0, 7);
        pill.style.marginLeft = 8;
        // The negative right margin pulls whatever follows 6 units closer to the pill.
        pill.style.marginRight = -6;
        pill.style.backgroundColor = Ui.GoldStart;
        Ui.Round(pill, 9);
        pill.Add(Ui.Text(Texts.Of("ComingSoon"), 10.5f, Ui.White));
        return pill;
    }

    /// <summary>
    /// A null click gives an inert tab with no click and no hover. An active tab gets no hover
    /// either, so its highlight is never overwritten.
    /// </summary>
    static VisualElement Tab(string text, bool on, Action? click)
    {
        var tab = Ui.Row(height: 28);
        Ui.Pad(tab, 0, 12, 0, 12);
        tab.style.justifyContent = Justify.Center;
        tab.style.backgroundColor = on ? Ui.OptionOn : Ui.PanelBack;
        Ui.Border(tab, on ? Ui.White : Ui.OptionLine);
        Ui.Round(tab, 4);
        tab.Add(Ui.Semi(text, 13, on ? Ui.White : Ui.Hex("#d3d5da")));
        if (click is not null)
        {
            Ui.OnClick(tab, click);
            if (!on)
            {
                // Leaving the tab restores PanelBack, the same fill an inactive tab is drawn with.
                Ui.OnHover(tab, inside => { tab.style.backgroundColor = inside ? Ui.ButtonHover : Ui.PanelBack; });
            }
        }
        return tab;
    }

    static string ShortTeamName(TeamFacts team)
    {
        if (!string.IsNullOrEmpty(team.ShortName))
        {
            return team.ShortName;
        }
        // The senior team is the first entry in teams with FirstTeam set. If none exists, senior
        // is null and the full name is kept.
        var senior = teams.FirstOrDefault(t => t.FirstTeam)?.Name;
        // The name must be strictly longer than the senior name, so the senior team itself keeps
        // its full name.
        if (!string.IsNullOrEmpty(senior) && team.Name.StartsWith(senior, StringComparison.OrdinalIgnoreCase)
            && team.Name.Length > senior.Length)
        {
            // "First Team U21" -> "U21" when the senior team carries the club name.
            return team.Name[senior.Length..].Trim();
        }
        return team.Name;
    }

    // ----------------------------------------------------------------------
    // Seasons, weeks, fixtures
    // ----------------------------------------------------------------------

    static IEnumerable<CalendarType> Legend() => IsYouth
        ? [CalendarType.YouthDevelopment, CalendarType.PreSeason]
        : [CalendarType.Normal, CalendarType.SeasonStart, CalendarType.Final, CalendarType.SeasonEnd,
           CalendarType.PreSeason, CalendarType.Congestion];

    static WeekView.SeasonView SeasonStrip(VisualElement? right = null, bool clickable = true,
                                           VisualElement? below = null)
    {
        // WeeksMoved is worked out once per draw, and the strip's moved-week test reuses it for
        // every week; current must be set before the strip is drawn.
        var moved = WeeksMoved(current!);
        // The strip is fed delegates rather than values, so type, match count, moved and news
        // flags are all looked up per week inside WeekView.Season.
        return WeekView.Season(weeks, selected, today, TypeOf, w => SeasonRules.MatchesInWeek(FixturesOf(w)),
                               InGame, w => moved.Contains(Key(w)), w => WeekIsNews(w) && ChangesOf(w).Count > 0,
                               Legend(), right, below, index =>
                               {
                                   // A strip built with clickable false only displays the season;
                                   // clicks on it are dropped.
                                   if (!clickable || WeekWriter.Busy)
                                   {
                                       return;
                                   }
                                   selected = index;
                                   comparing = false;
                                   Redraw();
                               });
    }

    static VisualElement MatchesBand(DateOnly week)
    {
        var band = Ui.Row(height: 36);
        band.style.alignItems = Align.Stretch;
        band.style.marginTop = 8;
        // A match belongs to the band when the Monday of its date equals the given week. The
        // matches keep their order from current.Matches.
        var matches = current!.Matches.Where(m => SeasonRules.MondayOf(m.Date) == week).ToList();
        // The fixture cards rise in only when the band shows a different week
        // than it did the last time it was drawn.
        var opening = bandWeek != week;
        // bandWeek is updated before the empty case returns, so an empty week still counts as the
        // last week drawn.
        bandWeek = week;

        // A week without matches shows a single placeholder panel and links no dates.
        if (matches.Count == 0)
        {
            var empty = Ui.Grow(Ui.Row(), 1);
            empty.style.justifyContent = Justify.Center;
            empty.style.backgroundColor = Ui.Hex("#242424");
            Ui.Border(empty, Ui.Hex("#4a4a4a"));
            Ui.Round(empty, 5);
            empty.Add(Ui.Semi(Texts.Of("NoMatchesBand"), 13.5f, Ui.Hex("#c9ccd1")));
            band.Add(empty);
            return band;
        }

        // Link is called for each neighbouring pair of dates. The pairs run from the last match
        // before the week, through the week's matches, to the first match after it.
        void Link(DateOnly from, DateOnly to) => new MatchGaps { week = week, band = band }.AddGap(from, to);
        var lastBefore = current.Matches.LastOrDefault(m => m.Date < matches[0].Date);
        if (lastBefore is not null)
        {
            Link(lastBefore.Date, matches[0].Date);
        }

        for (var i = 0; i < matches.Count; i++)
        {
            if (i > 0)
            {
                Link(matches[i - 1].Date, matches[i].Date);
            }
            var match = matches[i];
            // Each card grows with weight 1, so the week's matches share the band's width equally.
            var card = Ui.Grow(WeekView.MatchCard(
                new WeekView.MatchLabel(match.Opponent, match.ShortName, match.Away, match.League,
                                        match.ClubId, match.CompetitionId, match.CompetitionShort, match.Venue),
                match.Date, today), 1);
            band.Add(card);
            if (opening)
            {
                // The animation is skipped on redraws of the same week, so clicks inside one week
                // don't replay it.
                Ui.Rise(card, 7, 0.18f);
            }
        }

        var firstAfter = current.Matches.FirstOrDefault(m => m.Date > matches[^1].Date);
        if (firstAfter is not null)
        {
            Link(matches[^1].Date, firstAfter.Date);
        }
        return band;
    }

    /// <summary>
    /// The picker is the current week's span between a back arrow and a forward arrow.
    /// </summary>
    static VisualElement WeekPicker()
    {
        var picker = Ui.Row();

        void Arrow(string text, int step)
        {
            var arrow = Ui.Row(width: 26, height: 26);
            arrow.style.justifyContent = Justify.Center;
            arrow.style.backgroundColor = Ui.PanelBack;
            Ui.Border(arrow, Ui.Hex("#5a5a5a"));
            Ui.Round(arrow, 4);
            arrow.Add(Ui.Text(text, 13, Ui.Hex("#dddddd")));
            Ui.OnHover(arrow, inside => { arrow.style.backgroundColor = inside ? Ui.OptionHover : Ui.PanelBack; });
            Ui.OnClick(arrow, () =>
            {
                // Clamp keeps the selection inside the list. For example, pressing ‹ at index 0
                // gives Clamp(-1, 0, n - 1) = 0, so the same week is redrawn.
                selected = Math.Clamp(selected + step, 0, weeks.Count - 1);
                comparing = false;
                Redraw();
            });
            picker.Add(arrow);
        }

        Arrow("‹", -1);
        var box = Ui.Row(height: 26);
        Ui.Pad(box, 0, 9, 0, 9);
        box.style.marginLeft = 5;
        box.style.marginRight = 5;
        box.style.backgroundColor = Ui.Faded(Ui.Gold, 0.16f);
        Ui.Border(box, Ui.GoldLine);
        Ui.Round(box, 4);
        box.Add(Ui.Text(WeekView.WeekSpan(Week), 13.5f, Ui.White, bold: true));
        picker.Add(box);
        Arrow("›", 1);
        return picker;
    }

    // ----------------------------------------------------------------------
    // The reasoning steps
    // ----------------------------------------------------------------------

    static VisualElement Step(int number, string state, string title, string note)
    {
        // state is compared with "later", "now" and "done". Any other string gets the grey colours
        // of "later" but is not dimmed.
        var panel = Ui.PanelBox();
        if (state == "later")
        {
            panel.style.opacity = 0.5f;
        }

        var header = Ui.Row();
        header.style.marginBottom = 7;
        var circle = Ui.Row(width: 20, height: 20);
        circle.style.justifyContent = Justify.Center;
        Ui.Round(circle, 10);
        circle.style.backgroundColor = state == "now" ? Ui.GoldLight
                                     : state == "done" ? Ui.Hex("#2f4a1b") : Ui.Hex("#3a3a3a");
        Ui.Border(circle, state == "now" ? Ui.GoldLight
                        : state == "done" ? Ui.Hex("#6d8f3a") : Ui.OptionLine);
        // A finished step shows a tick in place of its number.
        circle.Add(Ui.Text(state == "done" ? "✓" : number.ToString(), 12,
                           state == "now" ? Ui.ScreenBack : state == "done" ? Ui.Lime : Ui.Hex("#9a9da3"),
                           bold: true));
        header.Add(circle);
        header.Add(Ui.Margin(Ui.Heading(title), left: 8));
        if (!string.IsNullOrEmpty(note))
        {
            var detail = Ui.Text(note, 11f, Ui.Mute);
            // The auto left margin pushes the note to the far right of the header.
            detail.style.marginLeft = StyleKeyword.Auto;
            header.Add(detail);
        }
        panel.Add(header);
        return panel;
    }

    /// <summary>
    /// Only the step in the "now" state gets the gold border and glow. The panel is always
    /// returned, so the call can wrap a panel in place.
    /// </summary>
    static VisualElement Shining(VisualElement panel, string state)
    {
        if (state != "now")
        {
            return panel;
        }
        Ui.Border(panel, Ui.GoldLight);
        Ui.Glow(panel, Ui.GoldLight, 6, 0.55f, 0.18f, 0.07f);
        return panel;
    }

    static VisualElement Option(string text, Action<VisualElement>? icon, bool on, bool suggestion,
                                bool marked, Action click)
    {
        var box = Ui.Grow(Ui.Row(height: 38));
        box.style.justifyContent = Justify.Center;
        Ui.Round(box, 4);
        // Hidden overflow clips the box's contents, such as the marker dot, to its rounded bounds.
        box.style.overflow = Overflow.Hidden;
        var fill = on ? Ui.OptionOn : Ui.OptionBack;
        if (suggestion)
        {
            // The suggested choice reads as a gold pill. Selecting it goes
            // lighter, not darker.
            Ui.Border(box, on ? Ui.GoldLight : Ui.Mix(Ui.GoldEnd, Ui.GoldStart, 0.5f), on ? 1.5f : 1f);
            // The suggested option blends gold into the fill, 45% when selected and 28% otherwise,
            // fading toward the plain fill.
            Ui.Gradient(box, on ? Ui.Mix(Ui.OptionOn, Ui.GoldStart, 0.45f)
                                : Ui.Mix(Ui.OptionBack, Ui.GoldStart, 0.28f), fill);
        }
        else
        {
            box.style.backgroundColor = fill;
            Ui.Border(box, on ? Ui.White : Ui.OptionLine, on ? 1.5f : 1f);
            // Only unselected ordinary options react to hover; suggested options keep their gold
            // at all times.
            if (!on)
            {
                Ui.OnHover(box, inside => { box.style.backgroundColor = inside ? Ui.OptionHover : Ui.OptionBack; });
            }
        }
        // The icon is added before the text so it sits ahead of it.
        icon?.Invoke(box);
        box.Add(on ? Ui.Text(text, 12.5f, Ui.White, bold: true) : Ui.Semi(text, 12.5f, Ui.Hex("#dfe1e5")));
        if (marked)
        {
            var dot = Ui.Box(7, 7, Ui.Lime);
            Ui.Round(dot, 3.5f);
            // The marker is taken out of the row's layout and pinned 6 units from the top-right
            // corner.
            dot.style.position = Position.Absolute;
            dot.style.right = 6;
            dot.style.top = 6;
            box.Add(dot);
        }
        Ui.OnClick(box, click);
        return box;
    }

    static VisualElement OptionsRow(IEnumerable<VisualElement> options)
    {
        var row = Ui.Row();
        var first = true;
        foreach (var option in options)
        {
            if (!first)
            {
                // Every option after the first gets a 6-unit left margin. The passed elements'
                // styles are changed in place.
                option.style.marginLeft = 6;
            }
            first = false;
            row.Add(option);
        }
        return row;
    }

    // ----------------------------------------------------------------------
    // Vector icons, drawn with boxes.
    // ----------------------------------------------------------------------

    static void StarIcon(VisualElement at)
    {
        // A 9 by 9 square turned 45 degrees reads as a diamond star.
        var star = Ui.Box(9, 9, Ui.GoldLight);
        star.style.rotate = new Rotate(new Angle(45f));
        at.Add(Ui.Margin(star, right: 9, left: 2));
    }

    static void BarsIcon(VisualElement at)
    {
        // Three 15-wide, 2-high bars with 2-unit gaps make a 10-unit-high stack.
        var stack = Ui.Column(width: 15);
        for (var i = 0; i < 3; i++)
        {
            stack.Add(Ui.Margin(Ui.Box(15, 2, Ui.Hex("#d7d9dd")), top: i == 0 ? 0 : 2));
        }
        at.Add(Ui.Margin(stack, right: 7));
    }

    static void GaugeIcon(VisualElement at)
    {
        var gauge = Ui.Row(height: 12);
        for (var i = 0; i < 5; i++)
        {
            // Of the five ticks, only the middle one (i == 2) is taller, wider and yellow, like a
            // needle among the scale marks.
            gauge.Add(Ui.Margin(
                Ui.Box(i == 2 ? 2.2f : 1.6f, i == 2 ? 12 : 6, i == 2 ? Ui.Hex("#e6e51e") : Ui.Hex("#9a9a9a")),
                left: i == 0 ? 0 : 1.4f));
        }
        at.Add(Ui.Margin(gauge, right: 7));
    }

    /// Places the game's own icon of the given name ahead of a button's text.
    static Action<VisualElement> GameIcon(string name) =>
        at => at.Add(Ui.Margin(Ui.Icon(name, 14), right: 7));

    /// <summary>
    /// A calendar choice is always required. After that, a youth team is ready at once, and a
    /// senior team also needs a harvest level, the suggestion or an explicit objective. current is
    /// dereferenced only when the earlier tests fail.
    /// </summary>
    static bool Ready =>
        calendarChosen && (IsYouth || Harvest != HarvestLevel.None
                           || current!.Plan.UseSuggestion
                           || current.Plan.Objective is not null);
}
