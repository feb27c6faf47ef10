/*
 * Builds and drives the planner window. Shell puts a dimmed backdrop and an empty card onto the
 * game's visual tree, and Redraw clears the card and draws whichever page is chosen. SelectTeam
 * reads a team once and caches it in data; AfterRead then fixes today and the season's weeks and
 * picks the week to show. Every per-week value comes through Planned, which keeps a plan of the
 * weeks ahead and rebuilds it when today moves; BuildWeek joins the calendar type, objective,
 * bonding, preset and hand edits. GameDaysOf finds what the game holds, and ShownDays, ChangesOf
 * and InGame set it against the plan, all through shared static state that team switches and
 * preset changes reset before drawing.
 */
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using static TrainingAssistant.Texts;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>One backdrop and card for the screen, with no content yet.
    /// Later steps only swap the card's content.</summary>
    static bool Shell(VisualElement? over)
    {
        var visual = over?.panel?.visualTree;
        // Nothing is built when the element is not attached to a panel; the false result tells the
        // caller there is no window.
        if (visual == null) return false;
        backdrop = new VisualElement
        {
            name = WindowName,
            pickingMode = PickingMode.Position,
        };
        backdrop.Fill();
        backdrop.style.backgroundColor = new Color(0, 0, 0, 0.68f);
        backdrop.style.alignItems = Align.Center;
        backdrop.style.justifyContent = Justify.Center;
        // The window belongs to the game, so it uses the game's own styles
        // and type face.
        Ui.AdoptGameStyles(backdrop, over);
        // Copying the font can throw; the failure is only logged, and the window keeps its default
        // type face.
        try { backdrop.style.unityFontDefinition = over!.resolvedStyle.unityFontDefinition; }
        catch (Exception e) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] window font: {e.Message}"); }

        // The card is capped at 1690 wide and 98% of the tree; a 1600-wide tree gives 1568, while
        // a 1920-wide one gives 1690.
        WindowWidth = Math.Min(MaxWindowWidth, visual.layout.width * 0.98f);
        WindowHeight = Math.Min(MaxWindowHeight, visual.layout.height * 0.96f);
        card = Ui.Column(WindowWidth, WindowHeight);
        card.style.position = Position.Relative;
        card.style.alignItems = Align.Stretch;
        // Content is clipped to the card, so nothing drawn spills past its rounded border.
        card.style.overflow = Overflow.Hidden;
        card.style.backgroundColor = Ui.ScreenBack;
        Ui.Border(card, Ui.Hex("#474747"));
        Ui.Round(card, 8f);
        // Clicking inside the card must not reach the dim backdrop behind it.
        card.pickingMode = PickingMode.Position;
        // A click on the card closes the floating bubble.
        OnClickQuiet(card, () => { if (floating != null) HideFloating(); });

        // The card goes into the backdrop before the backdrop joins the tree, and the rise
        // animation starts only once both are attached.
        backdrop.Add(card);
        HookDrag(backdrop);
        visual.Add(backdrop);
        Ui.Rise(card, 14f, 0.22f);
        return true;
    }

    /// <summary>Runs the action on every click on the element.</summary>
    static void OnClickQuiet(VisualElement element, Action click)
    {
        // Il2CppInterop needs the managed delegate converted before the game's event system can
        // call it. Nothing is unregistered, so each call adds one more handler.
        element.RegisterCallback<ClickEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(
                new Action<ClickEvent>(_ => click())));
    }

    static void ShowMessage(string text)
    {
        // Before Shell has built a card there is nowhere to write, so the message is dropped.
        if (card == null) return;
        card.Clear();
        card.Add(Bar());
        var bodyText = Ui.Grow(Ui.Row());
        bodyText.style.justifyContent = Justify.Center;
        bodyText.Add(Ui.Text(text, 15f, Ui.Dim));
        card.Add(bodyText);
    }

    static void SelectTeam(TeamFacts team, DateOnly? wantedWeek = null)
    {
        // Calendar weeks read from the screen belong to the previous team and must not be read as
        // this team's.
        gameWeeks.Clear();
        // A team that finished reading is reused from the cache and is not read again.
        if (data.TryGetValue(team.UniqueId, out var done) && done.Read)
        {
            current = done;
            AfterRead(wantedWeek);
            return;
        }

        ShowMessage(Of("Reading"));
        // The record is stored and made current before the read starts. The callback checks
        // current against it, so a read that ends after the window closed or another team was
        // chosen draws nothing.
        var fresh = new TeamData { Team = team, Plan = plan!.Team(team.UniqueId) };
        data[team.UniqueId] = fresh;
        current = fresh;
        ReadTeam(fresh, _ =>
        {
            if (IsOpen && current == fresh) AfterRead(wantedWeek);
        });
    }

    /// <summary>Reads the week for the card once the teams are loaded.</summary>
    public static void ReadForCard(IReadOnlyList<string>? screenTexts, bool fresh, Action<CardFacts?> done)
    {
        void Read() => ReadWeek(screenTexts, 0, done);

        // While teams are still loading, the read waits in whenLoaded. With no teams yet, loading
        // starts and the read follows it. Otherwise it runs at once, unless fresh sends it through
        // WhenRead first, which loads again before a stale read.
        if (loading)
        {
            whenLoaded.Add(Read);
            return;
        }
        if (teams.Count == 0)
        {
            Load(Read);
            return;
        }
        if (!fresh)
        {
            Read();
            return;
        }
        WhenRead(() => Load(Read), Read);
    }

    /// <summary>The days behind a message: the days last written when the
    /// message lags behind them, otherwise the message itself, which is
    /// then remembered.</summary>
    static int[][] DaysBehindMessage(TeamData team, DateOnly week, int[][] message)
    {
        var key = Key(week);
        team.Plan.ReplacedDays.TryGetValue(key, out var replaced);
        // When the message lags behind and written days exist, the written days win and
        // lastMessage keeps its old value. Otherwise the message is remembered under the week's
        // key.
        if (WeekSlots.MessageBehind(week, message, replaced, today)
            && team.Plan.WrittenDays.TryGetValue(key, out var written))
            return written;
        lastMessage[key] = message;
        return message;
    }

    static void AfterRead(DateOnly? wantedWeek)
    {
        // The week page needs a ready team; without one the window falls back to the plan page.
        if (page == Page.Week && !TeamIsReady(current!.Team)) page = Page.Plan;
        // The first match date stands in for today. With no matches and no known today, the read
        // counts as failed.
        if (today == default && current!.Matches.Count > 0) today = current.Matches[0].Date;
        if (today == default)
        {
            ShowMessage(Of("ReadFailed"));
            return;
        }
        ReadCalendarOnScreen();
        // Index 0 and an out-of-range selection both give null here, so only a later week is
        // carried over to the rebuilt list.
        var showing = wantedWeek ?? (weeks.Count > selected && selected > 0 ? weeks[selected] : (DateOnly?)null);
        weeks = SeasonRules.Weeks(today, current!.Matches.Count > 0 ? current.Matches[^1].Date : null);
        // The Monday of the wanted week is chosen when the list holds it, and FirstWeekToPlan
        // otherwise. If that Monday is missing too, IndexOf gives -1, which Math.Max turns into 0.
        selected = Math.Max(0, weeks.ToList().IndexOf(
            showing is { } wanted && weeks.Contains(SeasonRules.MondayOf(wanted))
            ? SeasonRules.MondayOf(wanted)
            : SeasonRules.FirstWeekToPlan(today)));
        Redraw();
        // Only the very first read against each club may ask about charging.
        if (!current.Team.HumanControlled && chargeWarned.Add(current.Team.UniqueId))
            ShowChargeWarning();
    }

    /// <summary>
    /// Plan dictionaries are keyed by the Monday as yyyy-MM-dd in the invariant culture, so keys
    /// stay the same in every locale.
    /// </summary>
    static string Key(DateOnly week) => week.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// An out-of-range selection is clamped to the nearest end of the list; with no weeks at all,
    /// today stands in.
    /// </summary>
    static DateOnly Week => weeks.Count == 0 ? today : weeks[Math.Clamp(selected, 0, weeks.Count - 1)];
    /// <summary>
    /// With no current team this is false, so nothing counts as youth.
    /// </summary>
    static bool IsYouth => current?.Team.FirstTeam == false;

    static IReadOnlyList<Fixture> FixturesOf(DateOnly week) => FixturesOf(current!, week);

    static IReadOnlyList<Fixture> FixturesOf(TeamData team, DateOnly week) =>
        SeasonRules.FixturesOfWeek(week, team.Matches.Select(m => (m.Date, m.Away)));

    static SeasonFacts Facts() =>
        new(current!.FirstLeagueMatch, current.Matches.LastOrDefault(m => m.League)?.Date);

    /// <summary>
    /// A type saved in the plan wins; otherwise it is chosen from the week's match count, youth and
    /// the season's league dates.
    /// </summary>
    static CalendarType TypeOf(DateOnly week) =>
        current!.Plan.Types.TryGetValue(Key(week), out var type)
        ? type
        : SeasonRules.AutoType(week, SeasonRules.MatchesInWeek(FixturesOf(week)), IsYouth, Facts());

    static Objective ObjectiveOf(DateOnly week) => Planned(week).Objective;

    static int BondingOf(DateOnly week)
    {
        // Bonding sessions are only added when the suggestion is on and the team is not a youth
        // side.
        if (!current!.Plan.UseSuggestion || IsYouth) return 0;
        return SeasonRules.BondingSessions(
            current.Cohesion?.Level, WeeksAhead(week), current.Tactic?.BuyIn);
    }

    /// <summary>
    /// Whole weeks from today's Monday: a Monday 14 days later gives 2, and an earlier week gives a
    /// negative count.
    /// </summary>
    static int WeeksAhead(DateOnly week) => (week.DayNumber - SeasonRules.MondayOf(today).DayNumber) / 7;

    static PlannedWeek Planned(DateOnly week)
    {
        // The plan ahead is rebuilt when it is missing or was made for another today; SetHarvest
        // clears it to force a rebuild.
        if (current!.Ahead == null || current.AheadFrom != today)
        {
            current.AheadFrom = today;
            current.Ahead = SeasonRules.PlanAhead(WeeksOf(current), current.Tactic?.Areas ?? Array.Empty<AreaScore>(),
                current.Tactic?.Understanding, (w, n, areas, u, focus) => BuildWeek(w, n, areas, u, focus));
        }
        // A week outside the plan ahead is built alone, with no tiredness carried forward and a
        // focus taken from the areas only.
        if (current.Ahead.TryGetValue(week, out var known)) return known;
        var areas = current.Tactic?.Areas ?? Array.Empty<AreaScore>();
        var focus = SeasonRules.FocusOf(areas, null);
        var (objective, suggested) = BuildWeek(week, 0, areas, current.Tactic?.Understanding, focus);
        return new PlannedWeek(week, objective, suggested, areas, current.Tactic?.Understanding, focus);
    }

    /// <summary>Builds one week's objective and sessions, with tiredness
    /// carried `weeksAhead` weeks forward and the hand edits on top.</summary>
    static (Objective, int[][]) BuildWeek(DateOnly week, int weeksAhead, IReadOnlyList<AreaScore> areas,
        int? understanding, WeekFocus focus)
    {
        var plan = current!.Plan;
        var type = TypeOf(week);
        // The chosen objective is only used when the suggestion is off. Otherwise one is suggested
        // from the type, the match count, the understanding and tiredness projected weeksAhead
        // forward.
        var objective = !plan.UseSuggestion && plan.Objective is { } chosen
            ? chosen
            : SeasonRules.Suggest(type, SeasonRules.MatchesInWeek(FixturesOf(week)), understanding,
                SeasonRules.TiredThen(current.Fitness?.Tired ?? false, weeksAhead));
        var suggested = WeekRules.Build(new WeekRequest(
            Fixtures: FixturesOf(week), Type: type, Objective: objective, Areas: areas,
            Youth: IsYouth, AgeGroup: current.Team.AgeGroup,
            BondingSessions: BondingOf(week), Focus: focus, Harvest: Harvest,
            WeekNumber: week.DayNumber / 7)).Days;
        // The hand value is null when the week has no edits, and the built days go through
        // unchanged.
        plan.HandEdited.TryGetValue(Key(week), out var hand);
        return (objective, WeekRules.WithHandEdits(suggested, hand));
    }

    /// <summary>The planned days, copied day by day.</summary>
    static int[][] DaysOf(DateOnly week) => Planned(week).Days.Select(day => day.ToArray()).ToArray();

    /// <summary>Where the game's week differs from the plan; nothing when
    /// the game's week is not known.</summary>
    static List<SessionChange> ChangesOf(DateOnly week)
    {
        var written = GameDaysOf(week);
        // An unknown game week yields an empty list, which reads as no differences.
        return written == null ? [] : WeekSlots.Changes(week, written, DaysOf(week), today);
    }

    static bool WeekIsNews(DateOnly week)
    {
        // A week with known results always counts as news and an unwritten week never does; a
        // written week counts only when the game differs from the plan.
        if (knownWeeks.ContainsKey((current!.Team.UniqueId, Key(week)))) return true;
        if (!current.Plan.Written.Contains(Key(week))) return false;
        return ChangesOf(week).Count > 0;
    }

    static string ScheduleNameOf(DateOnly week)
    {
        // While a preset is on, every week is named after it. Youth teams always show the
        // level A, as the text says.
        if (Harvest != HarvestLevel.None)
            return Of("ScheduleSubjectOnly", HarvestName(IsYouth ? HarvestLevel.A : Harvest));
        var planned = Planned(week);
        var (name, subject) = WeekRules.Title(TypeOf(week), planned.Objective,
            SeasonRules.MatchesInWeek(FixturesOf(week)), planned.Focus, IsYouth);
        // Without a subject, only the name is used as the title.
        return subject == null
            ? Of("ScheduleSubjectOnly", Of(name))
            : Of("ScheduleTitle", Of(name), Of(subject));
    }

    /// <summary>Each week's name for the season picker.</summary>
    static Dictionary<DateOnly, string> ScheduleNames(IEnumerable<(DateOnly Monday, int[][] Days)> weeks) =>
        weeks.ToDictionary(w => w.Monday, w => ScheduleNameOf(w.Monday));

    static string FocusLine(DateOnly week)
    {
        var plan = Planned(week);
        // With no tactic areas the line is empty; otherwise it begins with a space so it can
        // follow other text.
        if (plan.Areas.Count == 0) return "";
        var (first, second) = SeasonRules.SideScores(plan.Areas);
        return $" {Of("WeekFocusLine", Of("Focus" + plan.Focus), first, second)}";
    }

    /// <summary>Whether an approved week still matches what was written,
    /// for the days still to come.</summary>
    static bool InGame(DateOnly week)
    {
        var key = Key(week);
        // An unapproved week is never in the game. An approved week with no recorded days counts
        // as in the game; otherwise only the days still to come are compared.
        if (!current!.Plan.Approved.Contains(key)) return false;
        return !current.Plan.WrittenDays.TryGetValue(key, out var recorded)
               || WeekSlots.SameToCome(week, recorded, DaysOf(week), today);
    }

    /// <summary>How many of the week's seven days still lie after today.</summary>
    static int DaysLeft(DateOnly week) => Enumerable.Range(0, 7).Count(d => week.AddDays(d) > today);

    /// <summary>The diary to show. Once the week has begun, the days up to
    /// today show what the game holds; the days after stay as planned.</summary>
    static int[][] ShownDays(DateOnly week)
    {
        var suggestion = DaysOf(week);
        // The game is only asked once the week has begun. If the game's week is unknown, the whole
        // plan is shown.
        var game = DaysLeft(week) == 7 ? null : GameDaysOf(week);
        return game == null ? suggestion
            : suggestion.Select((day, d) => week.AddDays(d) > today ? day : game[d]).ToArray();
    }

    static void ReadCalendarOnScreen()
    {
        // The screen is read only when the game's calendar shows this team; each week read
        // replaces any earlier entry.
        if (!CalendarScreen.Shows(current!.Team, teams)) return;
        foreach (var (start, days) in CalendarScreen.ReadWeeks(0))
            gameWeeks[Key(start)] = days;
    }

    static void Compare(DateOnly week)
    {
        // Pressing compare again turns comparing off. A week already known turns it on at once;
        // otherwise the game's month is opened, one trip at a time.
        if (comparing) { comparing = false; Redraw(); return; }
        if (GameDaysOf(week) != null) { comparing = true; Redraw(); return; }
        // Not on screen: open its month in the game, then put it up.
        if (goingToMonth) return;
        goingToMonth = true;
        CalendarScreen.GoToMonth(week.Year, week.Month, () =>
        {
            goingToMonth = false;
            // Nothing changes if the window closed or another week was chosen meanwhile. Comparing
            // turns on only if the month's read found this week.
            if (!IsOpen || Week != week) return;
            ReadCalendarOnScreen();
            comparing = GameDaysOf(week) != null;
            Redraw();
        });
    }

    static int[][]? GameDaysOf(DateOnly week)
    {
        // The lookup order is the calendar read on screen, then the known results, then this
        // week's session names; the last applies to the current week only.
        if (gameWeeks.TryGetValue(Key(week), out var screen))
            return ScreenWeek.IdsOf(screen, DaysOf(week), Texts.SessionByName);
        if (knownWeeks.TryGetValue((current!.Team.UniqueId, Key(week)), out var results)) return results;
        if (week != SeasonRules.MondayOf(today) || current.CurrentWeekNames == null) return null;
        // This week's session names as read from the game; where a name is
        // not known, the planned session stands in.
        var days = new int[7][];
        var suggestion = DaysOf(week);
        // Seven days of three sessions each are read. Unknown names fall back to the planned
        // session in the same slot.
        for (var d = 0; d < 7; d++)
        {
            days[d] = new int[3];
            for (var s = 0; s < 3; s++)
            {
                var name = current.CurrentWeekNames[d][s];
                days[d][s] = Texts.SessionByName(name) is { } id ? id : suggestion[d][s];
            }
        }
        return days;
    }

    static Dictionary<int, WeekView.MatchLabel> MatchLabels(DateOnly week)
    {
        var result = new Dictionary<int, WeekView.MatchLabel>();
        foreach (var match in current!.Matches)
        {
            // d counts days from the Monday, and matches outside 0 to 6 are skipped. Two matches
            // on one day leave the later one in the list.
            var d = match.Date.DayNumber - week.DayNumber;
            if (d < 0 || d > 6) continue;
            result[d] = new WeekView.MatchLabel(
                match.Opponent, match.ShortName, match.Away, match.League,
                match.ClubId, match.CompetitionId, match.CompetitionShort, match.Venue);
        }
        return result;
    }

    static void Redraw()
    {
        if (card == null || current == null) return;
        // The bubble and the per-draw lists are cleared, so nothing from the previous draw
        // outlives it.
        HideFloating();
        // An open dialog is put back on top of the redrawn card.
        var keptModal = modal;
        // Clearing the card removes the dialog too; it is added back last so it sits above the new
        // page.
        card.Clear();
        stripsShown.Clear();
        areaRows.Clear();
        // How long a draw takes; printed only in dev mode.
        var timer = Stopwatch.GetTimestamp();
        // Any page other than plan, week and individual draws mentoring.
        if (page == Page.Plan) DrawPlan();
        else if (page == Page.Week) DrawWeek();
        else if (page == Page.Individual) DrawIndividual();
        else DrawMentoring();
        DevTools.Note($"draw {page}", timer);
        // The time is ticks times 1000 divided by the timer frequency, giving whole milliseconds.
        if (DevTools.Enabled)
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] dev drawn {page} in {(Stopwatch.GetTimestamp() - timer) * 1000 / Stopwatch.Frequency} ms");
        if (keptModal != null) card.Add(keptModal);
    }

    /// <summary>The top bar: team tabs, page tabs, the preset switch and close.</summary>
    static VisualElement Bar(VisualElement? afterTabs = null)
    {
        VisualElement PageTab(Page shown, string text, bool ready)
        {
            // The open page's tab is drawn in gold; a tab that is not ready stays clickable but
            // carries a pill.
            var tab = Tab(text, page == shown, () => OpenPage(shown));
            if (page == shown)
            {
                tab.style.backgroundColor = Ui.GoldEnd;
                Ui.Border(tab, Ui.GoldLight);
            }
            // Present, and visibly idle, until it is ready.
            if (!ready) tab.Add(SoonPill());
            return tab;
        }

        var bar = Ui.Row(height: 46f);
        Ui.Pad(bar, 0, 14f, 0, 14f);
        bar.style.backgroundColor = Ui.BarBack;
        bar.style.borderBottomWidth = 1;
        bar.style.borderBottomColor = Ui.FaintLine;

        bar.Add(Ui.Margin(Ui.Icon("game-concepts-in-possession_small", 16f), 0, 7f, 0, 0));
        bar.Add(Ui.Text("Training Assistant", 15f, Ui.White, true));
        bar.Add(Ui.Margin(Ui.Semi(Of("Brand"), 10.5f, Ui.Mute), 2f, 0, 0, 8f));

        var div = Ui.Box(1f, 20f, Ui.Hex("#444444"));
        bar.Add(Ui.Margin(div, 0, 12f, 0, 12f));

        var tabs = Ui.Row();
        foreach (var team in teams)
        {
            var active = current != null && team.UniqueId == current.Team.UniqueId;
            var chosen = team;
            tabs.Add(Ui.Margin(Tab(TeamName(team), active, () =>
            {
                // Team tabs, close and the preset switch all ignore clicks while a week is being
                // written.
                if (WeekWriter.Busy)
                    return;
                comparing = false;
                // The player pages belong to one team; a new team starts on the plan.
                if (page is Page.Individual or Page.Mentoring) page = Page.Plan;
                SelectTeam(chosen);
            }), 0, 4f, 0, 0));
        }
        tabs.Add(PageTab(Page.Individual, Of("Individual"), IndividualReady));
        // Mentoring is always marked ready.
        tabs.Add(Ui.Margin(PageTab(Page.Mentoring, Of("Mentoring"), ready: true), 0, 0, 0, 4f));
        bar.Add(tabs);

        // The optional element sits between the tabs and the preset switch.
        if (afterTabs != null) bar.Add(afterTabs);

        // The preset switch applies to every team.
        bar.Add(HarvestSwitch());

        var close = Ui.Row(28f, 28f);
        close.style.justifyContent = Justify.Center;
        close.style.marginLeft = 14f;
        Ui.Border(close, Ui.OptionLine);
        Ui.Round(close, 4f);
        close.Add(Ui.Icon("ui-concepts-cross_small", 14f));
        Ui.OnClick(close, () => { if (!WeekWriter.Busy) Close(); });
        Ui.OnHover(close, inside =>
            close.style.backgroundColor = inside ? Ui.ButtonHover : Color.clear);
        bar.Add(close);
        return bar;
    }

    /// <summary>The preset switch in the bar, with its help beside it.</summary>
    static VisualElement HarvestSwitch()
    {
        var on = Harvest != HarvestLevel.None;
        var wrap = Ui.Row(height: 28);
        // The auto left margin pushes the switch and the close button to the right end of the bar.
        wrap.style.marginLeft = StyleKeyword.Auto;

        var help = Ui.Row(18f, 18f);
        help.style.justifyContent = Justify.Center;
        Ui.Border(help, Ui.OptionLine);
        Ui.Round(help, 9f);
        help.Add(Ui.Text("?", 11.5f, Ui.Dim, true));
        Ui.OnHover(help, inside =>
        {
            // Leaving the help only hides the bubble when it is this help's bubble.
            if (inside) HarvestHelp(help);
            else if (floating?.name == "harvest") HideFloating();
        });
        wrap.Add(Ui.Margin(help, 0, 9f, 0, 0));

        var label = Ui.Row(height: 28);
        label.Add(Ui.Margin(Ui.Semi(Of("Harvest"), 13f, on ? Ui.GoldLight : Ui.Hex("#d3d5da")), 0, 8f, 0, 0));

        var track = Ui.Row(34f, 18f);
        Ui.Round(track, 9f);
        track.style.backgroundColor = on ? Ui.GoldStart : Ui.Hex("#3a3a3a");
        Ui.Border(track, on ? Ui.GoldLight : Ui.OptionLine);
        var knob = Ui.Box(12f, 12f, Ui.White);
        Ui.Round(knob, 6f);
        // A margin of 18 places the 12-wide knob at the right of the 34-wide track, and 2 places
        // it at the left.
        knob.style.marginLeft = on ? 18 : 2;
        track.Add(knob);
        label.Add(track);

        // Any click, including on the wording, reaches the whole switch.
        Ui.OnClick(label, () => SetHarvest(on ? HarvestLevel.None : HarvestLevel.A));
        wrap.Add(label);
        return wrap;
    }

    /// <summary>The help beside the switch, shown while it is hovered.</summary>
    static void HarvestHelp(VisualElement near)
    {
        var tip = Floating(near, 440f, 420f);
        tip.name = "harvest";
        // The tip ignores the pointer so it cannot take the hover away from the help beside it.
        tip.pickingMode = PickingMode.Ignore;
        Ui.Pad(tip, 10f, 12f, 11f, 12f);
        tip.Add(Ui.Semi(Of("Harvest"), 14f, Ui.GoldLight));
        foreach (var para in new[]
        {
            Of("HarvestHelpWhat", Of("FocusQuickness"), Session(SessionCatalog.Rest)),
            Of("HarvestHelpHow", Of("FocusQuickness")),
            Of("HarvestHelpLevels"),
            Of("HarvestHelpLoss"),
            Of("HarvestHelpHand", Of("IntensityScreen"), Of("NoPitchOrGym"), Of("DoubleIntensity")),
        })
        {
            tip.Add(Ui.Margin(Ui.Paragraph(para, 12f, Ui.Hex("#d3d5da")), 6f, 0, 0, 0));
        }
    }

    /// <summary>One preset for every team; each team's weeks are planned again.</summary>
    static void SetHarvest(HarvestLevel level)
    {
        // Nothing changes while a week is being written, before a plan exists, or when the level
        // is already set.
        if (WeekWriter.Busy || plan == null || plan.Harvest == level) return;
        plan.Harvest = level;
        foreach (var team in data.Values)
        {
            // Every loaded team's weeks are marked changed and its plan ahead is dropped, so the
            // next Planned call rebuilds them under the new preset before the focuses are
            // suggested again and saved.
            team.Plan?.AllWeeksChanged();
            team.Ahead = null;
        }
        SuggestFocusesAgain();
        Saved();
    }

    static string HarvestName(HarvestLevel level) => Of("HarvestShort", level);
}
