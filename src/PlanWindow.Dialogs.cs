/*
 * Builds the explanation panel for a planned week, shows the add-on's own modal dialogs and
 * floating session tips inside the card, and writes approved weeks into the game once the date
 * moves on. Writing runs as a chain of callbacks. ApplyDueWeeks reads today's date and the owner,
 * loads the stored plans and filters the teams with next week approved but unwritten. ApplyTeam
 * then handles those teams one at a time, reading each one, writing its week and saving the plan
 * at the end. The fields modal and floating each hold at most one element, and opening a new one
 * first removes the old. The fields plan, today, current and lastDayChecked carry state between
 * the asynchronous steps, and the Dev methods drive the same fields and pages directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    static VisualElement WhyPanel(DateOnly week, int[][] days)
    {
        // The panel stacks up to four parts in a fixed order: the game's advice quote, the why
        // sentence, the left-out line and the limits section.
        var panel = Ui.PanelBox();
        panel.Add(Ui.PanelTitle(Texts.Of("WhyWeek")));
        var advice = current.Tactic;
        // The quote appears only when a tactic is known and its advice text is non-empty;
        // otherwise the panel goes straight to the why sentence.
        if (!string.IsNullOrEmpty(advice?.Advice))
        {
            var quote = Ui.Column();
            Ui.Pad(quote, 5f, 9f, 5f, 9f);
            quote.style.marginBottom = 6f;
            quote.style.borderLeftWidth = 3f;
            quote.style.borderLeftColor = Ui.Teal;
            quote.style.backgroundColor = Ui.Faded(Ui.Teal, 0.12f);
            var advised = Ui.Paragraph("«" + ScreenWeek.ReadableName(advice.Advice) + "»", 12.5f, Ui.Plain);
            advised.style.unityFontStyleAndWeight = FontStyle.Italic;
            quote.Add(advised);
            quote.Add(Ui.Text(Texts.Of("GameAdvice"), 10.5f, Ui.Mute));
            panel.Add(quote);
        }

        panel.Add(Ui.Paragraph(WhySentence(week), 12.5f, Ui.Hex("#d3d5da")));

        // The aspects of the tactic left out, named rather than given as session numbers.
        var gameDays = GameDaysOf(week);
        // The left-out line needs both the week's game days and a tactic, and is still dropped
        // when LeftOutSentence returns null.
        if (gameDays != null && advice is { } tactic)
        {
            var left = LeftOutSentence(gameDays, tactic);
            if (left != null)
                panel.Add(Ui.Margin(Ui.Paragraph(left, 12.5f, Ui.Hex("#e3c350")), 5f));
        }

        // What the written week cannot do.
        if (advice is { } f)
        {
            // The limits section appears whenever a tactic is known, even when its advice text is
            // empty, and fills each localised sentence with the tactic's information, ability and
            // buy-in values.
            var limits = Ui.Column();
            limits.style.marginTop = 7f;
            limits.style.paddingTop = 7f;
            limits.style.borderTopWidth = 1f;
            limits.style.borderTopColor = Ui.Hex("#444444");
            limits.Add(Ui.Margin(Ui.Semi(Texts.Of("TrainingCannot"), 11.5f, Ui.Gold), 0, 0, 3, 0));
            limits.Add(Ui.Paragraph(Texts.Of("InformationFix", f.Information), 12f, Ui.Dim));
            limits.Add(Ui.Paragraph(Texts.Of("AbilityFix", f.Ability), 12f, Ui.Dim));
            limits.Add(Ui.Paragraph(Texts.Of("BuyInFix", Texts.Of("BuyIn"), f.BuyIn), 12f, Ui.Dim));
            panel.Add(limits);
        }
        return panel;
    }

    /// <summary>Why the chosen focus rather than another one.</summary>
    static string WhySentence(DateOnly week)
    {
        // Any harvest level other than Normal replaces the whole explanation, and youth teams get
        // a single sentence of their own; in both cases the calendar, matches and objective are
        // not consulted.
        if (Harvest != HarvestLevel.Normal)
            return HarvestSentence();
        if (IsYouth)
            return Texts.Of("WhyYouth", ShortTeamName(current.Team));

        var calendar = TypeOf(week);
        var matches = SeasonRules.MatchesInWeek(FixturesOf(week));
        var parts = new List<string>();
        // The condition-first sentence needs two or more matches in the week and is skipped at
        // season start and in pre-season. For example, two matches in a congested week give
        // condition-first, then the objective, then the congestion sentence.
        if (matches >= 2 && calendar != CalendarType.SeasonStart && calendar != CalendarType.PreSeason)
            parts.Add(Texts.Of("WhyConditionFirst"));

        // The objective sentence is always added; any objective not listed falls to the balanced
        // wording, and a missing tactic name becomes an empty string.
        parts.Add(ObjectiveOf(week) switch
        {
            Objective.Tactical => Texts.Of("WhyAreas", current.Tactic?.Name ?? ""),
            Objective.Physical => Texts.Of("WhyPhysical"),
            Objective.Effectiveness => Texts.Of("WhyEffectiveness"),
            Objective.Development => Texts.Of("WhyDevelopment"),
            _ => Texts.Of("WhyBalanced"),
        });

        // Calendar types not listed yield null and add nothing, so the result is one to three
        // sentences joined by single spaces.
        var occasion = calendar switch
        {
            CalendarType.SeasonStart => Texts.Of("WhySeasonStart"),
            CalendarType.Final => Texts.Of("WhyFinal"),
            CalendarType.SeasonEnd => Texts.Of("WhySeasonEnd"),
            CalendarType.PreSeason => Texts.Of("WhyPreSeason"),
            CalendarType.Congestion => Texts.Of("WhyCongestion"),
            _ => null,
        };
        if (occasion != null)
            parts.Add(occasion);
        return string.Join(" ", parts);
    }

    /// <summary>The aspects of the advised tactic this week neglects, next to those it trains — or none when
    /// every aspect has been worked, when nothing has been, or when the advice names no areas.</summary>
    public static string LeftOutSentence(int[][] gameDays, TacticFacts tactic)
    {
        // Only ids 0 to 7 count as trained aspects; any other id in the days is ignored, and an
        // aspect trained on several days counts once.
        var trained = gameDays.SelectMany(d => d).Where(id => id is >= 0 and < 8).Distinct().ToList();
        // Areas are sorted weakest first by Overall, with ties broken by Training. The untrained
        // list takes up to two of the weakest unworked areas, and the reversed list gives up to
        // three of the strongest worked ones.
        var scored = tactic.Areas.OrderBy(a => a.Overall).ThenBy(a => a.Training).ToList();
        var untrained = scored.Where(a => !trained.Contains((int)a.Area)).Take(2).ToList();
        // Trace: trained ids {1,3}, with area 2 at 40, area 1 at 55, area 5 at 60 and area 3 at
        // 70. Untrained is area 2 (40) and area 5 (60), and the trained part is area 3 (70) and
        // area 1 (55). An empty Areas list leaves untrained empty and so returns null.
        if (untrained.Count == 0 || trained.Count == 0)
            return null;
        var worked = scored.AsEnumerable().Reverse().Where(a => trained.Contains((int)a.Area)).Take(3);
        // Each area is shown as its localised session name with its overall in parentheses; only
        // the untrained part is coloured with Ui.Bad before being placed into the WhyLeftOut text.
        return Texts.Of("WhyLeftOut", string.Join(", ", worked.Select(a => $"{Texts.Session((int)a.Area)} ({a.Overall})")),
            Ui.Coloured(Texts.Of("WhyLeftOutPart", string.Join(", ", untrained.Select(a => $"{Texts.Session((int)a.Area)} ({a.Overall})"))), Ui.Bad));
    }

    // The application's own dialogs, so that an automatic notice looks like the rest of the calendar,
    // and a question offers more than one answer on it (OK / take over a team, later / never).
    static void ShowDialog(string title, IEnumerable<string> lines,
        (string Label, Action Run) primary, (string Label, Action Run)? secondary)
    {
        // NewDialog removes any dialog already open, so a new question replaces the old one. The
        // secondary button is added before the primary in a right-aligned row, which puts the
        // primary at the far right.
        var box = NewDialog(640);
        box.Add(Ui.Margin(Ui.Text(title, 20f, Ui.White, true), 0, 0, 14, 0));
        foreach (var line in lines)
            box.Add(Ui.Margin(Ui.Paragraph(line, 14.5f, Ui.Hex("#dcdee3")), 0, 0, 10, 0));
        var answers = Ui.Row();
        answers.style.justifyContent = Justify.FlexEnd;
        answers.style.marginTop = 14;
        if (secondary is { } other)
            answers.Add(Ui.GreyButton(other.Label, () => Answer(other.Run), height: 32f, fontSize: 13f));
        answers.Add(Ui.Margin(Ui.GoldButton(primary.Label, () => Answer(primary.Run), height: 34f), 0, 0, 0, 8));
        box.Add(answers);
    }

    static void DismissDialog()
    {
        // Does nothing when no dialog is open; clearing the field lets the next NewDialog start
        // fresh.
        modal?.RemoveFromHierarchy();
        modal = null;
    }

    static VisualElement NewDialog(float width)
    {
        DismissDialog();
        // The overlay fills the card and is pickable, so it catches pointer events over the whole
        // card while dimming it with 58% black.
        modal = Ui.Fill(new VisualElement { pickingMode = PickingMode.Position });
        modal.style.alignItems = Align.Center;
        modal.style.justifyContent = Justify.Center;
        modal.style.backgroundColor = new Color(0f, 0f, 0f, 0.58f);
        var box = Ui.Column(width);
        Ui.Pad(box, 26f, 30f, 24f, 30f);
        box.style.backgroundColor = Ui.Hex("#242424");
        Ui.Border(box, Ui.Hex("#4a4a4a"), 1f);
        box.style.borderTopWidth = 3;
        box.style.borderTopColor = Ui.GoldLight;
        Ui.Round(box, 8f);
        modal.Add(box);
        // The overlay is added to the card last so it draws above the card's other children, and
        // Ui.Rise is applied to the box only once it is in the hierarchy.
        card.Add(modal);
        Ui.Rise(box, 8f, 0.16f);
        return box;
    }

    // Automatic: once the day has changed, for each team whose week ahead has been
    // approved and not written yet. A team whose training is not in the user's charge waits.
    public static void ApplyDueWeeks()
    {
        // The window check is repeated inside the date callback, because the window may open
        // between this call and the game's answer.
        if (IsOpen || WeekWriter.Busy)
            return;
        GameRead.Today(date =>
        {
            // Nothing to apply when the day has not advanced.
            if (date is not { } day || day == lastDayChecked || IsOpen)
                return;
            // The day is recorded before anything is checked, so a given day is examined only
            // once, even when nothing turns out to be due.
            lastDayChecked = day;
            GameRead.Owner((club, manager) =>
            {
                var loadedPlan = PlanStore.Load(club, manager);
                // The target is always the following week: any weekday maps to its own week's
                // Monday, plus seven days.
                var week = SeasonRules.MondayOf(day).AddDays(7);
                // This is a quick check against the stored plans before the game is asked for its
                // teams; plan and today are then kept in fields for the week's reads in ApplyTeam, which
                // saves the plan it is handed.
                if (!loadedPlan.Teams.Values.Any(t => t.Approved.Contains(Key(week)) && !t.Written.Contains(Key(week))))
                    return;
                plan = loadedPlan;
                today = day;
                // The team list is filtered again by UniqueId against the same plan, and the chain
                // starts at index 0.
                GameRead.ReadTeams(list => ApplyTeam(list.Where(t =>
                    loadedPlan.Team(t.UniqueId).Approved.Contains(Key(week)) &&
                    !loadedPlan.Team(t.UniqueId).Written.Contains(Key(week))).ToList(), 0, week, loadedPlan));
            });
        });
    }

    static void ApplyTeam(List<TeamFacts> teamsDue, int index, DateOnly week, SeasonPlan loadedPlan)
    {
        // The chain ends when every team is done or the window has been reopened, and both paths
        // save the plan the chain loaded (a read-ahead may have loaded another meanwhile), so
        // weeks already marked written persist.
        if (index >= teamsDue.Count || IsOpen)
        {
            PlanStore.Save(loadedPlan);
            return;
        }
        var team = teamsDue[index];
        // A team outside the user's charge is only logged and skipped. Its week stays approved and
        // unwritten, so a later day change tries it again.
        if (!team.HumanControlled)
        {
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] {team.Name}: week of {Key(week)} waits, the training is not in the user's charge");
            ApplyTeam(teamsDue, index + 1, week, loadedPlan);
            return;
        }
        // Each team's read and write run inside the previous one's callbacks, so teams are handled
        // strictly one after another.
        ReadTeam(new TeamData { Team = team, Plan = loadedPlan.Team(team.UniqueId) }, teamData =>
        {
            // The window has been reopened in the meantime: nothing is written from this read, and
            // the plan is saved with the weeks already marked written.
            if (IsOpen)
            {
                PlanStore.Save(loadedPlan);
                return;
            }
            // current holds this team only around DaysOf and ScheduleNames and is cleared before
            // the write starts.
            current = teamData;
            var days = DaysOf(week);
            var names = ScheduleNames([(week, days)]);
            current = null;
            // The card is got ready first; without a calendar ApplyAll still saves the schedule file.
            WeekWriter.GetReady(team, _ => WeekWriter.ApplyAll(team, [(week, days)], today, names, (written, _) =>
            {
                // The week is marked written, and its days stored in the plan and in knownWeeks,
                // only when at least one day was written; otherwise it stays due. In either case
                // the chain moves to the next team.
                if (written > 0)
                {
                    teamData.Plan.Written.Add(Key(week));
                    teamData.Plan.WrittenDays[Key(week)] = days;
                    knownWeeks[(team.UniqueId, Key(week))] = days;
                }
                ApplyTeam(teamsDue, index + 1, week, loadedPlan);
            }));
        });
    }

    static void ShowChargeWarning()
    {
        var team = current.Team;
        // The youth flag selects both the staff wording with the short team name and the assistant
        // wording.
        var title = IsYouth ? Texts.Of("StaffTitle", ShortTeamName(team)) : Texts.Of("AssistantTitle");
        var body = IsYouth ? Texts.Of("StaffText", ShortTeamName(team)) : Texts.Of("AssistantText");
        if (!team.CanTakeOver)
        {
            // Another employer's team: nothing to take over, and presenting control as possible would be false.
            ShowDialog(title, [body, Texts.Of("ChargeLocked")],
                primary: (Texts.Of("Ok"), null), secondary: null);
            return;
        }
        ShowDialog(title,
            [body, Texts.Of("AssistantHow")],
            primary: (Texts.Of("TakeOver"), () => WeekWriter.TakeControl(team, done =>
            {
                if (done)
                {
                    data.Clear();
                    reopenTeam = team.UniqueId;
                    GameData.After(AnswerSeconds, () => { if (IsOpen) Open(openedOver, page, null, comparing, fromMessage); });
                }
                else
                    ShowDialog(Texts.Of("NotAppliedTitle"), [Texts.Of("AssistantHow")], (Texts.Of("Ok"), null), null);
            })),
            secondary: (Texts.Of("SeePlan"), null));
    }

    // Tests: pages regardless of the date, without writing anything.
    public static void DevShow(DateOnly week, bool weekPage)
    {
        // A week missing from weeks gives an index of -1.
        selected = weeks.ToList().IndexOf(week);
        page = weekPage ? Page.Week : Page.Calendar;
        calendarChosen = true;
        entering = weekPage;
        Redraw();
    }

    public static void DevApproveWeek() => Approve(new[] { Week });

    public static void DevTeam(int index) => SelectTeam(teams[index]);

    public static void DevCompare() => Compare(Week);

    // Tests: read the calendar that is on screen — dates, match markings, injuries.
    public static void DevReadCalendar()
    {
        // The weeks are read from the calendar on screen, not from the plan, and each is logged
        // with its days joined by slashes.
        var weeks = CalendarScreen.ReadWeeks();
        TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev calendar on screen: {CalendarScreen.OnScreen}, {weeks.Count} weeks");
        TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev month: {CalendarScreen.DevMonth()}");
        foreach (var (monday, days) in weeks)
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev week {Key(monday)}: {string.Join(" / ", days.Select(day => string.Join(",", day)))}");
    }

    // Tests: the charge warning on its own, without applying anything.
    public static void DevDialog() => ShowChargeWarning();

    public static void DevMenu()
    {
        // This needs at least one strip shown, because First throws on an empty sequence; it opens
        // the session change for day 0, slot 0 of that strip.
        var strip = stripsShown.Values.SelectMany(list => list).First();
        ChangeSession(0, 0, strip);
    }

    public static void DevTip()
    {
        // The tip is shown for the first strip entry whose key is in the 0–7 range, as if the
        // pointer had entered it.
        var show = stripsShown.First(p => p.Key is >= 0 and < 8);
        SessionTip(show.Value[0], show.Key, true);
    }

    public static void DevApproveSeason() => Approve(weeks);

    public static void DevShowAt(int index, bool weekPage)
    {
        selected = Math.Clamp(index, 0, weeks.Count - 1);
        page = weekPage ? Page.Week : Page.Calendar;
        calendarChosen = true;
        comparing = false;
        Redraw();
    }

    public static void DevEndRehearsal()
    {
        // Rehearsal mode is turned off, the window closed and the cached data cleared before
        // reading ahead again.
        WeekWriter.Rehearsal = false;
        Close();
        data.Clear();
        ReadAhead(false);
    }

    public static void DevDrawTimes()
    {
        // The first four weeks are redrawn one after another, then the selection is restored
        // without another redraw.
        var first = Week;
        foreach (var week in weeks.Take(4))
        {
            selected = weeks.ToList().IndexOf(week);
            Redraw();
        }
        selected = weeks.ToList().IndexOf(first);
    }

    // The floating panel opened by a strip's button: one instance, everything hidden when it stops being used.
    static void HideFloating()
    {
        floating?.RemoveFromHierarchy();
        floating = null;
    }

    /// <summary>The floating panel placed next to the strip that asked for it, to the right or left depending on available space.</summary>
    static VisualElement Floating(VisualElement near, float width, float height)
    {
        // Only one floating panel exists at a time, so opening a tip or menu always removes the
        // previous one.
        HideFloating();
        floating = Ui.Column(width);
        floating.style.position = Position.Absolute;
        floating.style.backgroundColor = Ui.Hex("#242424");
        Ui.Border(floating, Ui.OptionLine);
        Ui.Round(floating, 6f);
        var topLeft = card.WorldToLocal(new Vector2(near.worldBound.xMax + 4f, near.worldBound.y));
        // The panel goes 4 px to the right of the strip unless that would pass WindowWidth − 8, in
        // which case it goes 4 px to its left. For example, width 270 at x 600 in an 800-wide
        // window gives 870 > 792, so the panel goes left.
        var x = topLeft.x + width > WindowWidth - 8f
            ? card.WorldToLocal(new Vector2(near.worldBound.x, 0f)).x - width - 4f
            : topLeft.x;
        floating.style.left = Math.Max(8f, x);
        // The top is clamped between 8 and WindowHeight − height − 8; that upper bound is raised
        // to 8 when the window is shorter than the panel.
        floating.style.top = Math.Clamp(topLeft.y, 8f, Math.Max(8f, WindowHeight - height - 8f));
        card.Add(floating);
        return floating;
    }

    /// <summary>The session card shown on hover: what it does, the effects rated by the application, and — depending on the call — the method's more specific reasoning.</summary>
    static void SessionTip(VisualElement strip, int id, bool inside) => SessionTip(strip, id, inside, null);

    static void SessionTip(VisualElement strip, int id, bool inside, string note)
    {
        // No tips are shown while dragging. The matching area row is highlighted on enter and
        // cleared on leave.
        if (Dragging)
            return;
        if (areaRows.TryGetValue(id, out var row))
            row.style.backgroundColor = inside ? new Color(1f, 1f, 1f, 0.07f) : Color.clear;
        if (!inside)
        {
            // Leaving a strip hides the floating panel only when it is a tip, and any other
            // floating panel takes priority over a new hover.
            if (floating?.name == "tip")
                HideFloating();
            return;
        }
        if (floating is { name: not "tip" })
            return;

        var tip = Floating(strip, 270f, 160f);
        tip.name = "tip";
        // Picking is ignored so the tip never takes the pointer from the strip beneath it, which
        // would cause a leave event.
        tip.pickingMode = PickingMode.Ignore;
        Ui.Pad(tip, 9f, 11f, 9f, 11f);
        var session = SessionCatalog.Get(id);
        tip.Add(Ui.Semi(Texts.Session(id), 13f, Ui.White));
        // The bottom margin is 6 without a note and 2 when the note line follows.
        tip.Add(Ui.Margin(Ui.Text(GroupName(session), 11f, Ui.Mute, false), 2f, 0f, note == null ? 6 : 2, 0f));
        if (note != null)
            tip.Add(Ui.Margin(Ui.Text(note, 11.5f, Ui.Hex("#e3c350"), false), 0, 0, 6, 0));

        var effects = Ui.Row();
        void Effect(string name, int value)
        {
            // Zero effects produce no chip; positive values show in green and negative in red, and
            // the chips wrap across lines.
            if (value == 0)
                return;
            var chip = Ui.Row();
            Ui.Pad(chip, 1f, 6f, 1f, 6f);
            chip.style.marginRight = 3;
            chip.style.marginBottom = 3;
            chip.style.backgroundColor = Ui.Hex("#373737");
            Ui.Round(chip, 3f);
            chip.Add(Ui.Text($"{name} {WeekView.Signed(value)}", 11f, value > 0 ? Ui.Hex("#8fdc6a") : Ui.Hex("#f47a5c"), false));
            effects.Add(chip);
        }
        effects.style.flexWrap = Wrap.Wrap;
        Effect(Texts.Of("ImpactCondition"), session.Condition);
        Effect(Texts.Of("ImpactFatigue"), session.Fatigue);
        Effect(Texts.Of("ImpactHappiness"), session.Happiness);
        Effect(Texts.Of("ImpactInjury"), session.Injury);
        Effect(Texts.Of("ImpactSharpness"), session.Sharpness);
        tip.Add(effects);

        // The reasoning paragraph is added only when Reason returns text for this session.
        if (Reason(id) is { } reason)
            tip.Add(Ui.Margin(Ui.Paragraph(reason, 12f, Ui.Hex("#d3d5da")), 3f, 0, 0, 0));
    }
}
