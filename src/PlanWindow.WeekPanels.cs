/*
 * Builds the pieces of the week page in the training plan window: a yellow card listing what
 * changed since approval (or a green one when nothing did), a focus column with an intensity bar
 * and an optional compare button, a predicted-condition curve, a two-column table of tactical
 * areas and an impact panel with centred bars. Each builder returns a detached VisualElement for
 * the caller to place. They read the shared `current` plan, `page`, `comparing` and
 * `calendarOnScreen` state, and AreasPanel fills `areaRows` and reads `stripsShown`, so hovering
 * an area row lights the session strips built elsewhere for that same session id. When an
 * alternative plan is passed in, the panels draw its figures in gold beside the real ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;
using FM.LiveMatch;
using SI.DbEntry;
using SI.FacePack;
using SI.GameStateManagement;
using SI.UIManagement.Content;
using SI.UIManagement.Overlays;
using SI.UIManagement.Overlays.Context;
using SI.WorldUIControllers;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>The summary over a week, in the game's own card: every change is in there, but not all at once.</summary>
    private static VisualElement ChangesSummary(DateOnly week, List<SessionChange> changes,
        List<(int Session, VisualElement Line)> strips)
    {
        Color yellow = Ui.Hex("#e3c350");
        VisualElement row = Ui.Row();
        Ui.Pad(row, 7f, 12f, 7f, 12f);
        row.style.minHeight = 46f;
        row.style.flexShrink = 0f;
        row.style.backgroundColor = Ui.Faded(yellow, 0.07f);
        Ui.Border(row, Ui.Faded(yellow, 0.55f), 1f);
        row.style.borderLeftWidth = 4f;
        row.style.borderLeftColor = yellow;
        Ui.Round(row, 6f);

        row.Add(Ui.Margin(Ui.Semi(Texts.Of("ChangedTitle"), 13.5f, Ui.Hex("#f3d873")),
            right: 12f));
        row.Add(Ui.Grow(Ui.Paragraph(ChangesSentence(week, changes), 12.5f, Ui.Hex("#eeeeee")),
            1f));
        // One chip per distinct day, in the order that day first appears in `changes`; the chip's
        // number is how many changes fall on that day.
        foreach (IGrouping<int, SessionChange> day in changes.GroupBy(c => c.Day))
        {
            DateOnly date = week.AddDays(day.Key);
            VisualElement chip = Ui.Row(height: 30f);
            chip.style.marginLeft = 6f;
            Ui.Pad(chip, 0f, 10f, 0f, 10f);
            Ui.Border(chip, yellow, 1f);
            Ui.Round(chip, 15f);
            chip.Add(Ui.Text($"{WeekView.DayName(date)} {date.Day}", 12f, Ui.White));
            chip.Add(Ui.Margin(Ui.Semi(day.Count().ToString(), 12f, yellow), left: 6f));
            Ui.OnClick(chip, () =>
            {
                foreach (SessionChange change in day)
                {
                    // Strips are laid out three slots per day, so `strips` must hold an entry at
                    // Day * 3 + Slot. For example, day 2 slot 1 is index 7, and a full week needs
                    // 21 entries. Clicking lands on every changed strip of that day, not only the
                    // first.
                    Ui.Land(strips[change.Day * 3 + change.Slot].Line);
                }
            });
            // Leaving the chip clears it to transparent rather than restoring an earlier colour,
            // so the chip is assumed to start with no background.
            Ui.OnHover(chip, inside => chip.style.backgroundColor =
                inside ? Ui.Faded(yellow, 0.25f) : Color.clear);
            row.Add(chip);
        }
        return row;
    }

    /// <summary>The sentence over a week's changes: the matches moved in or out since approval, then how many changes.</summary>
    private static string ChangesSentence(DateOnly week, List<SessionChange> changes)
    {
        List<string> sentence = [];
        // `current` is taken to be set whenever this page is drawn. The match sentences appear
        // only if fixtures were recorded when the week was approved, and they compare those
        // against the fixtures the week has now.
        if (current!.Plan.FixturesWhenApproved.TryGetValue(Key(week), out string? kept))
        {
            (IReadOnlyList<int> moved, IReadOnlyList<int> gone) = Warnings.MatchesMoved(kept, FixturesOf(week));
            foreach (int slot in moved)
            {
                // A moved slot with no match in `current.Matches` still gets a sentence, with an
                // empty opponent.
                sentence.Add(Texts.Of("ChangedMatchIn",
                    current.Matches.FirstOrDefault(m => m.Date == week.AddDays(slot))?.Opponent ?? "", DayOf(slot)));
            }
            foreach (int slot in gone)
            {
                sentence.Add(Texts.Of("ChangedMatchOut", DayOf(slot)));
            }
        }
        // The count sentence always comes last. With an empty list the count is 0, which takes the
        // plural text with 0 rather than the singular one.
        sentence.Add(Texts.Of("ChangedCount", changes.Count == 1
            ? Texts.Of("ChangedOne")
            : Texts.Of("ChangedMany", changes.Count)));
        return string.Join(" ", sentence);

        // A slot number is used directly as a day offset from the week's start, so slot 0 names
        // the first day of the week.
        string DayOf(int day) => WeekView.DayName(week.AddDays(day));
    }

    /// <summary>The week that needed nothing: said in that one kind of word, in the place the changes would be.</summary>
    private static VisualElement NothingToChange(DateOnly week)
    {
        VisualElement row = Ui.Row();
        Ui.Pad(row, 8f, 12f, 8f, 12f);
        row.style.flexShrink = 0f;
        row.style.backgroundColor = Ui.Faded(Ui.Lime, 0.08f);
        Ui.Border(row, Ui.Faded(Ui.Lime, 0.3f), 1f);
        Ui.Round(row, 6f);
        row.Add(Ui.Margin(Ui.Semi(Texts.Of("NothingTitle"), 12.5f, Ui.White),
            right: 8f));
        row.Add(Ui.Text(Texts.Of("NothingText", WeekView.WeekSpan(week)), 12.5f,
            Ui.Hex("#cfe9d4")));
        return row;
    }

    /// <summary>The foot under the week: a hint, going back, approving the week and approving the season.</summary>
    private static VisualElement WeekFoot(DateOnly week)
    {
        // The hint depends first on who runs the team. For a team the user does not control, it
        // names the staff on the youth side and the assistant otherwise. For the user's own team
        // it says the week is over once no days are left, and gives the general tip otherwise.
        bool yours = current!.Team.HumanControlled;
        int left = DaysLeft(week);
        VisualElement foot = Foot(!yours
            ? IsYouth ? Texts.Of("FootStaff", ShortTeamName(current.Team)) : Texts.Of("FootAssistant")
            : left == 0 ? Texts.Of("WeekOver") : Texts.Of("FootTip"));
        foot.Add(Ui.GreyButton(Texts.Of("Back"), () =>
        {
            // Going back only switches the page and redraws. Nothing about the week is saved here.
            page = Page.Plan;
            Redraw();
        }, enabled: true, height: 32f, fontSize: 13f));
        // The tick is shown only for an in-game week whose key is among the written weeks.
        bool approved = InGame(week) && current.Plan.Written.Contains(Key(week));
        // The approve button is dimmed for a team the user does not control; its click then
        // ends in the charge warning.
        foot.Add(Ui.Margin(ApproveWeekButton((approved ? "✓ " : "") + Texts.Of("ApproveWeek"),
            () => ApproveWeek(week), enabled: yours), left: 10f));
        foot.Add(Ui.Margin(Ui.GreenButton(Texts.Of("ApproveSeason"), ApproveSeason, enabled: true),
            left: 10f));
        return foot;
    }
    /// <summary>
    /// A week's focus, in the game's own small tab: the plan's type (for the youth side the calendar type, otherwise
    /// the objective), then an intensity bar for what it asks overall, and where one is comparable a button to
    /// weigh the plans against each other.
    /// </summary>
    private static VisualElement FocusColumn(DateOnly week,
        int[][] days, Objective objective, CalendarType type, int[][]? gameDays)
    {
        VisualElement column = Ui.Column();
        column.Add(Ui.Margin(Ui.Text(Texts.Of("CalendarFocus"), 11.5f, Ui.Dim),
            bottom: 5f));
        VisualElement planTab = Ui.Row(height: 30f);
        Ui.Pad(planTab, 0f, 9f, 0f, 9f);
        planTab.style.backgroundColor = Ui.OptionBack;
        Ui.Border(planTab, Ui.Hex("#5a5a5a"), 1f);
        Ui.Round(planTab, 4f);
        // Youth sides label the plan by calendar type. Other teams label it by the objective,
        // whose enum name doubles as the text key.
        planTab.Add(Ui.Cut(Ui.Semi(Texts.Of("PlanOf", IsYouth
            ? WeekView.TypeName(type) : Texts.Of(objective.ToString())), 12f, Ui.Hex("#eeeeee"))));
        column.Add(planTab);

        column.Add(Ui.Margin(Ui.Text(Texts.Of("Intensity"), 11.5f, Ui.Dim),
            top: 8f, bottom: 5f));
        VisualElement bar = Ui.Box(height: 6f, back: Ui.Hex("#4d4d4d"));
        Ui.Round(bar, 3f);
        bar.style.overflow = Overflow.Hidden;
        // Every planned session counts towards the intensity except ids 300, 301, 402 and 500.
        int hard = days.SelectMany(d => d)
            .Count(id => id is not (SessionCatalog.Rest or SessionCatalog.Recovery or SessionCatalog.Travel or SessionCatalog.Match));
        VisualElement fill = Ui.Box(height: 6f, back: Ui.Lime);
        // Fifteen counted sessions fill the bar. For example, 12 counted sessions give 80%, and
        // anything above 15 is capped at 100%.
        fill.style.width = Length.Percent(Math.Min(100f, hard * 100f / 15f));
        bar.Add(fill);
        column.Add(bar);

        // The compare button is hidden for a news week. Otherwise it appears when an alternative
        // set of days was supplied, or when the calendar is on screen for a team that is not a
        // youth side. Its highlight follows the shared `comparing` flag.
        if (!WeekIsNews(week) && (gameDays != null || (calendarOnScreen && !IsYouth)))
        {
            column.Add(Ui.Margin(Ui.TintedButton(
                current!.Team.HumanControlled ? Texts.Of("CompareCurrent") : Texts.Of("CompareAssistant"),
                () => Compare(week), on: comparing, height: 28f, fontSize: 11.5f), top: 9f));
        }
        return column;
    }

    /// <summary>The curve card: the words saying what it is for, the predicted condition per day, and the badges of the matches.</summary>
    private static VisualElement ConditionCurve(DateOnly week,
        int[][] days, IReadOnlyDictionary<int, WeekView.MatchLabel>? matches)
    {
        VisualElement card = Ui.Row(height: 78f);
        card.style.alignItems = Align.Stretch;
        Ui.Border(card, Ui.FaintLine, 1f);
        Ui.Round(card, 6f);
        card.style.overflow = Overflow.Hidden;
        VisualElement words = Ui.Column(width: 172f);
        Ui.Pad(words, 7f, 8f, 7f, 8f);
        words.style.backgroundColor = Ui.PanelBack;
        words.Add(Ui.Semi(Texts.Of("PredictedCondition"), 11.5f, Ui.Hex("#efefef")));
        words.Add(Ui.Paragraph(Texts.Of("PredictedText"), 11.5f, Ui.Dim));
        card.Add(words);

        VisualElement plot = Ui.Grow(Ui.Box(), 1f);
        // Each of the seven day columns is the window width less 30, less the 172-wide words
        // column and its 2 of border, divided by 7.
        float width = (WindowWidth - 30f - 172f - 2f) / 7f;
        const float top = 20f, bottom = 66f;
        // Condition starts at 100 and carries over from day to day, so each point reflects the
        // whole week so far.
        float condition = 100f;
        List<(float x, float y, int value)> points = [];
        for (int day = 0; day < 7; day++)
        {
            bool matchday = days[day].Contains(SessionCatalog.Match);
            float work = days[day].Sum(id => SessionCatalog.Get(id).Condition);
            // Each day adds 2.2 times the sum of its sessions' condition values, and takes 16 more
            // off when the day holds id 500. The result is clamped to 38–100. For example, a day
            // summing to −5 with no match takes 100 to 89.
            condition = Math.Clamp(condition + work * 2.2f - (matchday ? 16 : 0), 38f, 100f);
            // The 62 is the clamp range 100 − 38, so 100 sits at y = 20 and 38 at y = 66. The
            // value 89 lands at 20 + 11 / 62 × 46 ≈ 28.2, at the centre of its column.
            points.Add((width * (day + 0.5f), top + (100f - condition) / 62f * (bottom - top), (int)Math.Round(condition)));
        }
        for (int day = 0; day < 7; day++)
        {
            // A segment is drawn only from the second point onward, since each joins the previous
            // point to this one. The day separator is drawn in the same branch, so no separator
            // sits before the first day.
            if (day > 0)
            {
                (float x, float y, _) = points[day - 1];
                (float xTo, float yTo, _) = points[day];
                float across = xTo - x;
                float down = yTo - y;
                // The segment is a thin box as long as the straight distance between the two
                // points. It is rotated about its left middle by the angle of the rise over the
                // run, so it starts exactly at the earlier point.
                VisualElement line = Ui.Box(width: (float)Math.Sqrt(across * across + down * down), height: 1.5f,
                    back: Ui.Hex("#7f8690"));
                line.style.position = Position.Absolute;
                line.style.left = x;
                line.style.top = y;
                line.style.transformOrigin = new TransformOrigin(Length.Percent(0f), Length.Percent(50f));
                line.style.rotate = new Rotate(new Angle((float)(Math.Atan2(down, across) * 180 / Math.PI), AngleUnit.Degree));
                plot.Add(line);
                VisualElement separator = Ui.Box(width: 1f, height: 78f, back: Ui.FaintLine);
                separator.style.position = Position.Absolute;
                separator.style.left = width * day;
                separator.style.top = 0f;
                plot.Add(separator);
            }
            // Colours follow the rounded value: 80 and above lime, 65–79 orange, below 65 the bad
            // colour.
            Color dot = points[day].value >= 80 ? Ui.Lime : points[day].value >= 65 ? Ui.Hex("#f5a30f") : Ui.Bad;
            VisualElement marker = Ui.Box(7f, 7f, dot);
            Ui.Round(marker, 3.5f);
            marker.style.position = Position.Absolute;
            marker.style.left = points[day].x - 3.5f;
            marker.style.top = points[day].y - 3.5f;
            plot.Add(marker);
            Label value = Ui.Semi(points[day].value.ToString(), 11f, dot);
            value.style.position = Position.Absolute;
            value.style.left = points[day].x - 10f;
            value.style.top = points[day].y - 18f;
            plot.Add(value);
            // A club badge is placed near the top right of the day's column only when that day has
            // a match label with a positive club id.
            if (matches is not null && matches.TryGetValue(day, out WeekView.MatchLabel? played) && played.ClubId > 0)
            {
                SIImage badge = Ui.GameImage($"club_{played.ClubId}", 14f);
                badge.style.position = Position.Absolute;
                badge.style.left = width * (day + 1) - 20f;
                badge.style.top = 6f;
                plot.Add(badge);
            }
        }
        card.Add(plot);
        return card;
    }

    /// <summary>The team column: each area's understanding, its match and training share, and the sessions planned for it.</summary>
    private static VisualElement AreasPanel(int[][] days, int[][]? other)
    {
        VisualElement card = Ui.PanelBox();
        card.Add(Ui.PanelTitle(Texts.Of("AreaUnderstanding"),
            other != null ? Texts.Of("SessionsCompare") : Texts.Of("SessionsThisWeek")));
        VisualElement table = Ui.Grow(Ui.Row(), 1f);
        table.style.alignItems = Align.Stretch;
        // Areas are sorted weakest first (then by training share) and dealt alternately into two
        // columns. Even positions go left and odd go right, so reading across each row keeps the
        // sorted order. A missing tactic gives an empty table.
        List<AreaScore> areas = (current!.Tactic?.Areas ?? [])
            .OrderBy(a => a.Overall).ThenBy(a => a.Training).ToList();
        for (int column = 0; column < 2; column++)
        {
            VisualElement sessions = Ui.Grow(Ui.Column(), 1f);
            if (column == 1)
            {
                sessions.style.marginLeft = 14f;
            }
            foreach (AreaScore area in areas.Where((_, i) => i % 2 == column))
            {
                // The area's enum value is used as the session id it is trained by, both for
                // counting planned sessions and for the text.
                int session = (int)area.Area;
                int planned = days.SelectMany(d => d).Count(id => id == session);
                VisualElement line = Ui.Grow(Ui.Row(), 1f);
                Ui.Pad(line, 0f, 6f, 0f, 6f);
                Ui.Round(line, 3f);
                VisualElement words = Ui.Grow(Ui.Column(), 1f);
                words.Add(Ui.Cut(Ui.Text(Texts.Session(session), 12f, Ui.Plain)));
                words.Add(Ui.Cut(Ui.Text(Texts.Of("MatchTraining", MatchShare(area), area.Training), 10f, Ui.Mute)));
                line.Add(words);
                // When comparing, the gauge is left out so the second, gold badge fits on the
                // line.
                if (other == null)
                {
                    line.Add(Ui.Margin(Ui.Gauge(area.Overall), left: 6f));
                }
                Label strength = Ui.Semi(area.Overall.ToString(), 13f, Ui.White);
                strength.style.width = 20f;
                strength.style.unityTextAlign = TextAnchor.MiddleRight;
                line.Add(Ui.Margin(strength, left: 6f));
                line.Add(SessionsBadge(planned, false));
                if (other != null)
                {
                    line.Add(SessionsBadge(other.SelectMany(d => d).Count(id => id == session), true));
                }
                // Each row is registered by session id, so it can be reached from elsewhere in the
                // window. A later area with the same id would replace the earlier row.
                areaRows[session] = line;
                Ui.OnHover(line, inside =>
                {
                    line.style.backgroundColor = inside ? new Color(1, 1, 1, 0.07f) : Color.clear;
                    // Hovering lights or unlights every strip currently shown for this session, if
                    // any are registered.
                    if (stripsShown.TryGetValue(session, out List<VisualElement>? lit))
                    {
                        foreach (VisualElement strip in lit)
                        {
                            WeekView.Light(strip, inside);
                        }
                    }
                });
                sessions.Add(line);
            }
            table.Add(sessions);
        }
        card.Add(table);
        return card;
    }

    /// <summary>How much of a session's reading is the match's own: its whole reading less what the day's work put into it.</summary>
    private static int MatchShare(AreaScore area) => Math.Max(0, area.Overall - area.Training);

    /// <summary>A sessions count on the game's own chip: teal where it is trained this week, gold where it is only hypothetical.</summary>
    private static VisualElement SessionsBadge(int count, bool hypothetical)
    {
        VisualElement badge = Ui.Row(width: 24f, height: 17f);
        badge.style.justifyContent = Justify.Center;
        badge.style.marginLeft = 5f;
        Ui.Round(badge, 3f);
        // A hypothetical badge always gets the faded gold fill and gold border. Otherwise teal
        // marks a session that is planned, and the plain option colour marks one that is not.
        badge.style.backgroundColor = hypothetical ? Ui.Faded(Ui.Gold, 0.1f)
            : count > 0 ? Ui.Teal : Ui.OptionBack;
        if (hypothetical)
        {
            Ui.Border(badge, Ui.GoldLine, 1f);
        }
        // Positive counts carry a plus sign. Zero is shown as a bare 0 in a dim grey unless the
        // badge is hypothetical.
        badge.Add(Ui.Semi(count > 0 ? "+" + count : "0", 11f,
            hypothetical ? Ui.GoldInk : count > 0 ? Ui.White : Ui.Hex("#6f7277")));
        return badge;
    }

    /// <summary>
    /// Week impact: each row's mark swings off the middle (left losing, right gaining), the hypothetical's own
    /// value printed next to it where the focus has been picked.
    /// </summary>
    private static VisualElement ImpactPanel(Impact impact, Impact? other)
    {
        VisualElement card = Ui.PanelBox();
        card.Add(Ui.PanelTitle(Texts.Of("WeekImpact"), Texts.Of("ImpactNote")));
        VisualElement list = Ui.Grow(Ui.Column(), 1f);
        // Each row's bar is 78 wide with its centre at 39. `towards` sets how far and which way
        // the mark runs, while `good` alone picks its colour.
        void Line(string name, int shown, int? otherShown, bool good, float towards, int index)
        {
            VisualElement row = Ui.Grow(Ui.Row(), 1f);
            Ui.Pad(row, 0f, 6f, 0f, 6f);
            // Every other row gets a faint stripe, starting with the first.
            if (index % 2 == 0)
            {
                row.style.backgroundColor = new Color(1, 1, 1, 0.045f);
            }
            Ui.Round(row, 3f);
            row.Add(Ui.Grow(Ui.Text(name, 12f, Ui.Plain), 1f));
            VisualElement bar = Ui.Box(width: 78f, height: 6f, back: Ui.Hex("#3a3a3a"));
            Ui.Round(bar, 3f);
            // A swing of 40 or more fills half the bar. For example, a `towards` of 20 gives a
            // mark of 19.5.
            float extent = Math.Min(39f, Math.Abs(towards) / 40f * 39f);
            VisualElement mark = Ui.Box(width: extent, height: 6f, back: good ? Ui.Good : Ui.Bad);
            mark.style.position = Position.Absolute;
            // Positive swings grow right from the centre line. Negative ones are shifted so they
            // end at the centre and extend left.
            mark.style.left = towards >= 0 ? 39f : 39f - extent;
            Ui.Round(mark, 3f);
            bar.Add(mark);
            VisualElement middle = Ui.Box(width: 1f, height: 10f, back: Ui.Hex("#777777"));
            middle.style.position = Position.Absolute;
            middle.style.left = 39f;
            middle.style.top = -2f;
            bar.Add(middle);
            row.Add(Ui.Margin(bar, left: 8f));
            VisualElement values = Ui.Column(width: 36f);
            values.style.alignItems = Align.FlexEnd;
            values.Add(Ui.Text(WeekView.Signed(shown), 13f, good ? Ui.Good : Ui.Bad, true));
            // The hypothetical value appears in small gold text under the main one, only when an
            // alternative impact was given.
            if (otherShown.HasValue)
            {
                values.Add(Ui.Text(WeekView.Signed(otherShown.Value), 10f, Ui.GoldInk));
            }
            row.Add(Ui.Margin(values, left: 8f));
            list.Add(row);
        }
        // Tactical sessions are always drawn in the good colour, swung three points per session.
        // For example, 5 sessions give 15, a mark of about 14.6.
        Line(Texts.Of("ImpactTactical"), impact.TacticalSessions, other?.TacticalSessions, true,
            impact.TacticalSessions * 3, 0);
        // Injury is printed negated, and its colour is good while the raw injury value is at least
        // −6.
        Line(Texts.Of("ImpactInjury"), -impact.Injury, other is null ? null : -other.Injury,
            impact.Injury >= -6, -impact.Injury, 1);
        Line(Texts.Of("ImpactCondition"), impact.Condition, other?.Condition,
            impact.Condition >= 0, impact.Condition, 2);
        Line(Texts.Of("ImpactFatigue"), -impact.Fatigue, other is null ? null : -other.Fatigue,
            impact.Fatigue >= 0, -impact.Fatigue, 3);
        Line(Texts.Of("ImpactSharpness"), impact.Sharpness, other?.Sharpness,
            impact.Sharpness >= 0, impact.Sharpness, 4);
        Line(Texts.Of("ImpactHappiness"), impact.Happiness, other?.Happiness,
            impact.Happiness >= 0, impact.Happiness, 5);
        card.Add(list);
        return card;
    }
}
