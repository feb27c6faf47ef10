/*
 * Draws the two main screens of the training planning window and the text that explains a plan.
 * DrawPlan builds the setup screen: an objective or harvest step, a calendar step for the selected
 * week, the season strip, and then either a preview with its reasoning panel or a placeholder. It
 * also adds a tactic or teams column and a footer with the build button. Every option callback
 * writes into current.Plan and then calls Saved, which persists the plan and calls Redraw.
 * DrawWeek shows the planned week, optionally beside the current one with the changes marked.
 * SeenPanel and SuggestionSentence turn SeasonRules results into facts and a sentence.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>
    /// Appends to card in a fixed order: bar, optional banner, body, then foot; card must already
    /// exist.
    /// </summary>
    private static void DrawPlan()
    {
        // True once any objective path is settled; it drives the step states and the footer text
        // below.
        bool chosen = IsYouth || Harvest != HarvestLevel.Off
            || current.Plan.UseSuggestion || current.Plan.Objective != null;

        card!.Add(Bar(null));
        if (mentorArrived.Count > 0) card.Add(ArrivedBanner());

        VisualElement body = Ui.Grow(Ui.Row(), 1).Stretch().Pad(9, 14, 9, 14);

        VisualElement left = Ui.Grow(Ui.Column(), 1);
        left.style.marginRight = 10;
        // These branches are exclusive. A youth team only reads a focus text, harvest mode offers
        // levels A, B and C, and otherwise the objective options are shown.
        if (IsYouth)
        {
            VisualElement focus = Ui.PanelBox();
            focus.Add(Ui.PanelTitle(Texts.Of("FocusYouth")));
            focus.Add(Ui.Paragraph(
                Texts.Of(Harvest != HarvestLevel.Off ? "HarvestYouthText" : "FocusYouthText",
                    ShortTeamName(current.Team)), 13, Ui.Hex("#d3d5da")));
            left.Add(focus);
        }
        else if (Harvest != HarvestLevel.Off)
        {
            VisualElement box = Step(1, "done", Texts.Of("HarvestLevel"), Texts.Of("HarvestLevelNote"));
            box.Add(OptionsRow(
                from choice in new[] { HarvestLevel.A, HarvestLevel.B, HarvestLevel.C }
                select Option(Texts.Of("Harvest" + choice), null, Harvest == choice, false, false,
                    () => SetHarvest(choice))));
            left.Add(Shining(box, "done"));
        }
        else
        {
            // The objective step stays "now" until something is chosen, then turns "done".
            string how = chosen ? "done" : "now";
            VisualElement box = Step(1, how, Texts.Of("Objective"), Texts.Of("ObjectiveNote"));
            // Choosing the suggestion clears Objective, and Choose clears UseSuggestion, so at
            // most one is active. That is why each named option also tests !UseSuggestion.
            // AllWeeksChanged is used because the objective applies to every week.
            box.Add(OptionsRow([
                Option(Texts.Of("Suggestion"), StarIcon, current.Plan.UseSuggestion, true, false,
                    () => { current.Plan.UseSuggestion = true; current.Plan.Objective = null; current.Plan.AllWeeksChanged(); Saved(); }),
                Option(Texts.Of("Balanced"), BarsIcon, !current.Plan.UseSuggestion && current.Plan.Objective == Objective.Balanced, false, false,
                    () => Choose(Objective.Balanced)),
                Option(Texts.Of("Tactical"), GameIcon("game-concepts-in-possession_small"), !current.Plan.UseSuggestion && current.Plan.Objective == Objective.Tactical, false, false,
                    () => Choose(Objective.Tactical)),
                Option(Texts.Of("Physical"), GameIcon("game-concepts-training-physical_small"), !current.Plan.UseSuggestion && current.Plan.Objective == Objective.Physical, false, false,
                    () => Choose(Objective.Physical)),
                Option(Texts.Of("Effectiveness"), GaugeIcon, !current.Plan.UseSuggestion && current.Plan.Objective == Objective.Effectiveness, false, false,
                    () => Choose(Objective.Effectiveness))]));
            left.Add(Shining(box, how));
        }

        DateOnly week = Week;
        // The calendar step only exists when harvest is off.
        if (Harvest == HarvestLevel.Off)
        {
            // auto is the type the rules would pick for this week from its match count, youth flag
            // and facts; it is passed to the option that matches it.
            CalendarType auto = SeasonRules.AutoType(week, SeasonRules.MatchesInWeek(FixturesOf(week)), IsYouth, Facts());
            // Example: with an objective chosen but no calendar picked, this gives "now"; with
            // neither, it gives "later".
            string calHow = calendarChosen ? "done" : chosen ? "now" : "later";
            // A youth team has no objective step, so its calendar step is numbered 1.
            VisualElement calBox = Step(IsYouth ? 1 : 2, calHow, Texts.Of("Calendar"),
                $"{Ui.Coloured("●", Ui.Lime)} {Texts.Of("MarkedByPlugin")} · {Texts.Of("WeekOf", WeekView.WeekSpan(week))}");
            calBox.Add(OptionsRow(
                from type in Legend()
                select Option(WeekView.TypeName(type), null,
                    calendarChosen && TypeOf(week) == type, false, auto == type,
                    () =>
                    {
                        calendarChosen = true;
                        // Picking the automatic type removes the override rather than storing it,
                        // so the week keeps following the rules; only this week is flagged as
                        // changed.
                        if (type == auto) current.Plan.Types.Remove(Key(week));
                        else current.Plan.Types[Key(week)] = type;
                        current.Plan.WeekChanged(Key(week));
                        Saved();
                    })));
            left.Add(Shining(calBox, calHow).MarginTop(8));
        }
        left.Add(SeasonStrip(WeekPicker(), true, MatchesBand(week)).Root.MarginTop(8));

        // The preview and the reasoning panel need Ready; until then a bordered placeholder asks
        // for the missing pick.
        if (Ready)
        {
            VisualElement preview = Ui.PanelBox();
            preview.style.marginTop = 8;
            preview.Add(Ui.PanelTitle(Texts.Of("Preview"),
                ScheduleNameOf(week) + " · " + WeekView.WeekSpan(week)));
            preview.Add(WeekView.Preview(week, today, ShownDays(week), MatchLabels(week), SessionTip));
            left.Add(preview);
            left.Add(Ui.Grow(SeenPanel(week), 1).MarginTop(8));
        }
        else
        {
            VisualElement waiting = Ui.Grow(Ui.Row(), 1);
            waiting.style.marginTop = 9;
            waiting.style.justifyContent = Justify.Center;
            Ui.Border(waiting, Ui.Hex("#4a4a4a"));
            Ui.Round(waiting, 6);
            waiting.Add(Ui.Text(Texts.Of(IsYouth ? "PickCalendar" : "PickFirst"), 14, Ui.Mute));
            left.Add(waiting);
        }
        body.Add(left);

        // The tactic card is built once and cached on current.TacticCardBuilt, and later redraws
        // reuse it. The warning flag is only computed when a tactic exists.
        var tactic = current.TacticCardBuilt ??= TacticCard.Build(
            current.Tactic, current.Team, clubOwner, current.Tactic != null
                && Warnings.TacticWarning(current.Plan, current.Tactic), RightColumn, teams.Count);
        if (ManyTeams)
        {
            VisualElement right = Ui.Column(RightColumn);
            right.Add(TeamsBlock());
            right.Add(Ui.Grow(tactic, 1).MarginTop(8));
            body.Add(right);
        }
        else body.Add(tactic);

        card.Add(body);

        int marked = teams.Count(TeamIsMarked);
        // With many teams, at least one marked team is needed; otherwise the plan must be Ready.
        bool valid = ManyTeams ? marked > 0 : Ready;
        // The footer names the first unmet step in order: objective, calendar, marked teams, then
        // the after-approval note.
        VisualElement foot = Foot(!chosen ? Texts.Of("StartObjective")
            : !calendarChosen ? Texts.Of(IsYouth ? "StartCalendar" : "NowCalendar")
            : ManyTeams && marked == 0 ? Texts.Of("MarkTeams")
            : Texts.Of("AfterApproval"));
        foot.Add(Ui.GreyButton(Texts.Of("Cancel"), Close, true, 32, 13));
        // Example: with many teams and 3 marked, the label is BuildTeams with 3; with 1 marked, it
        // is BuildOneTeam.
        string label = !ManyTeams || marked == 0 ? Texts.Of("Build")
            : marked == 1 ? Texts.Of("BuildOneTeam") : Texts.Of("BuildTeams", marked);
        // The numeric argument is 3 for a single non-youth team, 4 with many teams, and 2 for a
        // single youth team.
        foot.Add(Ui.GoldButton(label, BuildPlan, valid,
            (IsYouth ? 2 : 3) + (ManyTeams ? 1 : 0), valid, 34, 14, true)
         .MarginLeft(10));
        card.Add(foot);
    }

    /// <summary>Takes the backdrop away while the look runs.</summary>
    public static T Uncovered<T>(System.Func<T> look)
    {
        // If there is no backdrop, or it is not attached, look runs without anything being
        // removed.
        VisualElement? host = backdrop?.hierarchy.parent;
        if (host is null) return look();

        long begun = Stopwatch.GetTimestamp();
        // The finally block re-adds the backdrop to the same host even if look throws. Add
        // appends, so it ends up as the host's last child.
        backdrop!.RemoveFromHierarchy();
        try { return look(); }
        finally

        {
            host.Add(backdrop);
            DevTools.Note("uncovered", begun);
        }
    }

    /// <summary>
    /// Mirrors the suggestion callback: clearing UseSuggestion makes the chosen objective take
    /// effect for all weeks.
    /// </summary>
    private static void Choose(Objective objective)
    {
        current.Plan.UseSuggestion = false;
        current.Plan.Objective = objective;
        current.Plan.AllWeeksChanged();
        Saved();
    }

    private static void Saved()
    {
        // Every plan change passes through here. It drops current.Ahead, saves plan and redraws,
        // in that order.
        current.Ahead = null!;
        PlanStore.Save(plan);
        Redraw();
    }

    /// <summary>The facts and the judgement that produced this plan.</summary>
    private static VisualElement SeenPanel(DateOnly week)
    {
        VisualElement box = Ui.PanelBox();

        TacticFacts? tactic = current.Tactic;
        string title = IsYouth ? Texts.Of("HowBuilt")
            : current.Plan.UseSuggestion ? Texts.Of("WhySuggestion") : Texts.Of("Seen");
        box.Add(Ui.PanelTitle(title));

        // Lowest Overall wins, and ties go to the lower Training. The cast to nullable makes an
        // empty Areas list give null instead of a default struct.
        AreaScore? lowest = Planned(week).Areas
            .OrderBy(a => a.Overall).ThenBy(a => a.Training).Cast<AreaScore?>().FirstOrDefault();
        // Only fixtures on days 0 to 6 count as this week's matches.
        List<Fixture> played = FixturesOf(week).Where(f => f.Day is >= 0 and <= 6).ToList();

        // Example colours: 70 is good, 60 is yellow, 50 is orange, and 40 is red.
        Color Level(int value) =>
            value >= 68 ? Ui.Good : value >= 55 ? Ui.Hex("#e6e51e") : value >= 45 ? Ui.Hex("#f5a30f") : Ui.Hex("#f0652b");

        var factors = Ui.Row();
        factors.style.alignItems = Align.Stretch;
        factors.style.flexShrink = 0;
        // With two or more matches, the note shows the gap between the first two listed; for days
        // 1 and 4 that is 3.
        Fact(factors, Texts.Of("MatchesInWeek"), played.Count.ToString(),
             played.Count >= 2 ? Texts.Of("DaysBetween", played[1].Day - played[0].Day)
             : played.Count == 1 ? Texts.Of("OnlyOneMatch") : Texts.Of("NoMatchShort"), Ui.Plain, true, grow: 0.8f);
        Fact(factors, Texts.Of("WeakestArea"), lowest?.Overall.ToString() ?? "–",
             !lowest.HasValue ? "" : Texts.Session((int)lowest.Value.Area),
             !lowest.HasValue ? Ui.Plain : Level(lowest.Value.Overall), false, grow: 1.2f);

        if (tactic != null)
        {
            // Picks the lowest of the four tactic parts; on a tie, the first one listed wins
            // because OrderBy keeps order.
            var weakest = new[]
            {
                (Texts.Of("ShortInformation"), tactic.Information),
                (Texts.Of("ShortAbility"), tactic.Ability),
                (Texts.Of("ShortBuyIn"), tactic.BuyIn),
                (Texts.Of("ShortUnderstanding"), tactic.Understanding)
            }.OrderBy(p => p.Item2).First();
            Fact(factors, Texts.Of("EffectivenessLabel"), tactic.Overall.ToString(),
                 Texts.Of("WorstLevel", weakest.Item1, weakest.Item2), Level(tactic.Overall), false, grow: 1.15f);
        }

        var fitness = current.Fitness;
        // Condition is shown as bad when there is no fitness data or the squad is tired.
        Fact(factors, Texts.Of("InGoodCondition"), fitness is null ? "–" : fitness.Good.ToString(),
             fitness is null ? "" : fitness.Injured == 1 ? Texts.Of("InjuredOne") : Texts.Of("Injured", fitness.Injured),
             fitness is null || fitness.Tired ? Ui.Bad : Ui.Lime, false, grow: 0.95f);
        TeamCohesion? cohesion = current.Cohesion;
        // Cohesion is never shown for youth teams.
        if (cohesion is not null && !IsYouth)
            Fact(factors, Texts.Of("Cohesion"), cohesion.Value.ToString(), cohesion.Word, Level(cohesion.Value), false, grow: 0.85f);
        box.Add(factors);

        // In harvest mode, the harvest sentence replaces the suggestion and focus text.
        var why = Ui.Paragraph(
            Harvest != HarvestLevel.Off ? HarvestSentence()
            : SuggestionSentence(week) + FocusLine(week), 13, Ui.Hex("#dcdee3"));
        why.style.marginTop = 5;
        why.style.flexShrink = 0;
        box.Add(why);
        return box;
    }

    /// <summary>Why the chosen harvest level is the one for this season.</summary>
    private static string HarvestSentence()
    {
        if (IsYouth) return Texts.Of("HarvestYouthText", ShortTeamName(current.Team));
        // Only levels B and C add an impact line; A gets an empty one.
        string impact = Harvest == HarvestLevel.C ? Texts.Of("WhyHarvestC")
            : Harvest == HarvestLevel.B ? Texts.Of("WhyHarvestB") : "";
        return Texts.Of("WhyHarvest", Harvest, Texts.Session(SessionCatalog.Conditioning), Texts.Session(SessionCatalog.AttackingBallWork), Texts.Session(SessionCatalog.DefensiveBallWork), impact, Texts.Session(SessionCatalog.Rest));
    }

    /// <summary>
    /// The reasoning in a sentence under the grid: the calendar, the matches, the understanding
    /// ahead and what the suggested or chosen objective does about it.
    /// </summary>
    private static string SuggestionSentence(DateOnly week)
    {
        // Youth teams get a fixed sentence naming the team.
        if (IsYouth) return Texts.Of("WhyYouth", ShortTeamName(current.Team));

        CalendarType type = TypeOf(week);
        int matches = SeasonRules.MatchesInWeek(FixturesOf(week));
        var planned = Planned(week);
        int? score = planned.Understanding;
        // Projects tiredness WeeksAhead weeks forward from today's flag, which counts as not tired
        // when there is no fitness data.
        bool tired = SeasonRules.TiredThen(current.Fitness?.Tired ?? false, WeeksAhead(week));
        Objective suggested = SeasonRules.Suggest(type, matches, score, tired);

        string understandingLine = Texts.Of(WeeksAhead(week) == 0 ? "UnderstandingNow" : "UnderstandingLater", score);
        string name = Ui.Coloured(Texts.Of(suggested.ToString()), Ui.GoldLight);

        // The condition-first lead is added with two or more matches, except in season start or
        // pre-season weeks.
        string conditionFirst = matches >= 2 && type is not (CalendarType.SeasonStart or CalendarType.PreSeason)
            ? Texts.Of("WhyConditionFirst") + " " : "";
        AreaScore? lowest = planned.Areas
            .OrderBy(a => a.Overall).ThenBy(a => a.Training).Cast<AreaScore?>().FirstOrDefault();

        // The order of checks decides the case. Calendar type comes first, then 3+ matches, then
        // tiredness, then the suggested objective. For example, a Final week with 3 matches gets
        // SuggestFinal.
        string suggestion;
        if (type is CalendarType.SeasonStart or CalendarType.PreSeason)
            suggestion = Texts.Of("SuggestStart", name);
        else if (type == CalendarType.SeasonEnd)
            suggestion = Texts.Of("SuggestEasy", name);
        else if (type == CalendarType.Final)
            suggestion = Texts.Of("SuggestFinal", name);
        else if (matches >= 3)
            suggestion = Texts.Of("SuggestEasy", name);
        else if (tired)
            suggestion = Texts.Of("SuggestTired", name);
        else if (suggested == Objective.Tactical && lowest.HasValue)
            suggestion = conditionFirst + Texts.Of("SuggestArea", understandingLine, Texts.Session((int)lowest.Value.Area), lowest.Value.Overall, name);
        else if (suggested == Objective.Development)
            suggestion = conditionFirst + Texts.Of("SuggestDevelopment", understandingLine, name);
        else
            suggestion = conditionFirst + Texts.Of("SuggestNothing", understandingLine, name);

        // If the manager picked an objective, the sentence only compares it with the suggestion,
        // and no bonding line is added.
        if (!current.Plan.UseSuggestion && current.Plan.Objective is Objective objective)
        {
            string chosen = Ui.Coloured(Texts.Of(objective.ToString()), Ui.GoldLight);
            return objective != suggested ? conditionFirst + Texts.Of("ChosenDiffers", chosen, name)
                : conditionFirst + Texts.Of("ChosenAgrees", chosen);
        }

        // The bonding line is added only when BondingOf is nonzero. It talks about cohesion if the
        // rules call for bonding sessions, and about buy-in otherwise.
        if (BondingOf(week) == 0) return suggestion;
        bool bonding = SeasonRules.BondingSessions(current.Cohesion?.Level, WeeksAhead(week), null) > 0;
        return suggestion + " " + (bonding
            ? Texts.Of("SuggestCohesion", current.Cohesion!.Word, current.Cohesion.Value)
            : Texts.Of("SuggestBuyIn", Texts.Of("BuyIn"), current.Tactic.BuyIn));
    }

    /// <summary>
    /// The shared footer strip that Foot builds on.
    /// </summary>
    private static VisualElement FootBar()
    {
        VisualElement foot = Ui.Row();
        Ui.Pad(foot, 9, 14, 9, 14);
        foot.style.minHeight = 52;
        foot.style.backgroundColor = Ui.Foot;
        foot.style.borderTopWidth = 1;
        foot.style.borderTopColor = Ui.FaintLine;
        return foot;
    }

    private static VisualElement Foot(string note)
    {
        VisualElement foot = FootBar();
        // A pending notice replaces the step note and is drawn in lime.
        foot.Add(Ui.Grow(Ui.Text(notice ?? note, 12, notice != null ? Ui.Lime : Ui.Mute), 1));
        return foot;
    }

    private static VisualElement ApproveWeekButton(string text, System.Action click, bool enabled)
    {
        VisualElement button = Ui.Row().Height(30);
        Ui.Pad(button, 0, 14, 0, 14);
        button.style.justifyContent = Justify.Center;
        button.style.backgroundColor = Ui.PanelBack;
        Ui.Border(button, Ui.GoldLine);
        Ui.Round(button, 4);
        button.Add(Ui.Semi(text, 13, Ui.GoldInk));
        Ui.OnClick(button, click);
        // Only an enabled button gets the hover highlight; a disabled one is drawn at half
        // opacity.
        if (enabled) Ui.OnHover(button, inside => button.style.backgroundColor = inside ? Ui.ButtonHover : Ui.PanelBack);
        else button.style.opacity = 0.5f;
        return button;
    }

    /// <summary>
    /// The week as planned, next to the calendar it reads. The changes against what is set now
    /// show above it when comparing or when the week is news.
    /// </summary>
    private static void DrawWeek()
    {
        DateOnly week = Week;
        // shownDays is the planned week; days, the game's current days, is the grid the changes are
        // measured against.
        int[][] shownDays = ShownDays(week);
        int[][] days = GameDaysOf(week);
        CalendarType type = TypeOf(week);
        Objective objective = ObjectiveOf(week);

        card!.Add(Bar(WeekSummary(objective, type)));

        VisualElement body = Ui.Grow(Ui.Column(), 1).Pad(9, 14, 9, 14);
        body.Add(SeasonStrip(null, true, null).Root);

        Dictionary<int, WeekView.MatchLabel> labels = MatchLabels(week);

        // What changes only shows when there is a change, while comparing or when the week is news.
        var changes = ChangesOf(week);
        // comparingNow is true when comparing or when the week is news; showChanges adds that
        // there are changes.
        bool comparingNow = comparing || WeekIsNews(week);
        bool showChanges = comparingNow && changes.Count > 0;
        // marks shares the change list between the current grid's labels and the planned grid's
        // labels.
        ChangeMarks marks = new() { changes = changes };

        // Collects the changed day strips from the summary and the planned grid, for drag slots,
        // stripsShown and the entry animation.
        var changed = new List<(int Day, VisualElement Strip)>();
        if (showChanges)
        {
            body.Add(ChangesSummary(week, changes, changed).MarginTop(9));
            var nowColumn = Ui.Column();
            nowColumn.Add(Ui.Semi(
                current.Team.HumanControlled ? Texts.Of("CurrentWeek") : Texts.Of("AssistantWeek"),
                11.5f, Ui.GoldLight));
            // The current grid is drawn above the planned one, smaller at 17, only when changes
            // show.
            body.Add(WeekView.CalendarRow(week, today, days, labels, nowColumn, 17,
                marks.LabelFor, null, true, null, SessionTip, null).MarginTop(9));
        }
        else if (comparingNow && days != null && DaysLeft(week) > 0)
            // nothing here differs to compare against - say so
            // where the two grids would have gone
            body.Add(NothingToChange(week).MarginTop(9));

        // Hand-edited days for this week, if any; the SetByHand marking is only passed when they
        // exist.
        marks.hand = current.Plan.HandEdited.TryGetValue(Key(week), out int[][]? edited) ? edited : null;
        // The planned grid shrinks from 35 to 30 when the current grid is also shown.
        body.Add(WeekView.CalendarRow(week, today, shownDays, labels, FocusColumn(week, shownDays, objective, type, days),
            showChanges ? 30 : 35,
            showChanges ? marks.LabelWas : null, marks.hand == null ? null : marks.SetByHand, false,
            ChangeSession, SessionTip, changed).MarginTop(9));
        ListDragSlots(week, shownDays, changed);
        foreach (var (day, strip) in changed)
        {
            // stripsShown gathers strips per day, creating a list the first time a day appears.
            if (!stripsShown.TryGetValue(day, out var shown)) stripsShown[day] = shown = new();
            shown.Add(strip);
        }

        // entering is a one-shot flag. Strips drop in 0.018 s apart, so the tenth starts at 0.162
        // s.
        if (entering)
        {
            entering = false;
            for (int i = 0; i < changed.Count; i++) Ui.Drop(changed[i].Strip, i * 0.018f, 7, 0.28f);
        }

        // The condition curve is left out when the changes show and the window is short.
        if (!showChanges || WindowHeight >= RoomForCurve)
            body.Add(ConditionCurve(week, shownDays, labels).MarginTop(9));

        // The current week's impact is measured only when changes show, so the panel compares the
        // two weeks only then.
        Impact plannedImpact = WeekRules.Measure(shownDays);

        VisualElement factors = Ui.Grow(Ui.Row(), 1);
        factors.style.alignItems = Align.Stretch;
        factors.style.marginTop = 9;
        factors.Add(Ui.Grow(AreasPanel(shownDays, showChanges ? days : null), 1.45f));
        factors.Add(Ui.Grow(ImpactPanel(plannedImpact, showChanges ? WeekRules.Measure(days) : null), 1).MarginLeft(10));
        factors.Add(Ui.Grow(WhyPanel(week, shownDays), 1.25f).MarginLeft(10));
        body.Add(factors);
        card.Add(body);

        card.Add(WeekFoot(week));
    }
}
