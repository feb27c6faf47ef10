/*
 * Runs the per-team training plan window: opening and closing it, reading each team's data from
 * the game, and writing due weeks into the game with a progress board. Open resets all shared
 * static state through Close, then either shows the cached first team at once or loads first.
 * ApplySeason hands the weeks to WeekWriter; its per-week callback redraws the current calendar
 * row and lands that week's board cells, and its completion callback runs Confirm before marking
 * weeks written. ReadAhead and WhenRead decide whether the cached read can be reused, and
 * DrawUnseen draws pages into a throwaway card so the first real opening is quicker. Tick must be
 * called every frame, because it drives the deferred read-ahead and the Escape key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime;
using BepInEx.Core.Logging.Interpolation;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>
    /// Write the due weeks into the game one after another, showing each week
    /// as it goes and colouring its row on the board once it lands.
    /// </summary>
    private static void ApplySeason(
        List<(DateOnly, int[][])> due,
        float? seconds = null,
        Action<int>? finished = null,
        Action? started = null,
        string? teamsShown = null)
    {
        HideFloating();
        card.Clear();
        stripsShown.Clear();
        areaRows.Clear();
        // Spreads about eight seconds across the run, bounded by the per-week limits: four due
        // weeks give 8/4 = 2 seconds each unless the clamp moves it. A passed seconds value skips
        // the clamp entirely.
        var perWeek = seconds ?? Math.Clamp(SeasonSeconds / due.Count, MinSecondsPerWeek, MaxSecondsPerWeek);
        card.Add(Bar(null));
        var body = Ui.Grow(Ui.Column(null, null), 1f);
        Ui.Pad(body, 9f, 14f, 9f, 14f);
        var season = SeasonStrip(null, false, null);
        // Each due week is marked on the strip in its unwritten state; the per-week callback later
        // re-marks it as written.
        foreach (var (monday, _) in due) season.Mark(weeks.ToList().IndexOf(monday), false);
        body.Add(season.Root);
        var holder = Ui.Column(null, null);
        holder.style.marginTop = 9f;
        body.Add(holder);

        var board = Ui.Grow(Ui.PanelBox(), 1f);
        board.style.marginTop = 9f;
        var heading = Ui.Row(null, null);
        var title = Ui.Heading(ManyTeams
            ? Texts.Of("ApplyingTitle") + " · " + (teamsShown ?? TeamName(current.Team))
            : Texts.Of("ApplyingTitle"));
        heading.Add(title);
        var weekWords = Ui.Margin(Ui.Text("", 12f, Ui.Dim, false), 0f, 0f, 0f, 12f);
        heading.Add(weekWords);
        var counter = Ui.Semi("", 13f, Ui.White);
        counter.style.marginLeft = StyleKeyword.Auto;
        heading.Add(counter);
        board.Add(heading);

        var track = Ui.Box(null, 6, Ui.Hex("#3a3a3a"));
        track.style.marginTop = 6f;
        track.style.marginBottom = 7f;
        Ui.Round(track, 3f);
        track.style.overflow = Overflow.Hidden;
        var fill = Ui.Box(null, 6, Ui.GoldLight);
        fill.style.width = Length.Percent(0f);
        track.Add(fill);
        board.Add(track);
        var rows = BoardRows(due, board);
        body.Add(board);
        card.Add(body);

        var (foot, _) = ApplyingFoot(Texts.Of("ApplyingHold"), false);
        card.Add(foot);
        // The bar runs on its own timer over perWeek times the week count, so it tracks the
        // writer's pace rather than actual progress.
        Ui.Animate(fill, 0f, perWeek * due.Count, (e, t) => e.style.width = Length.Percent(t * 100f), null);

        var lastShown = -1;
        PictureBeforeWriting();
        // The completion callback waits perWeek * 0.8 seconds so the last week's animation can
        // finish before the result replaces it.
        WeekWriter.ApplyAll(current.Team, due, today, ScheduleNames(due),
            (written, result) => GameData.After(perWeek * 0.8f, () =>
            {
                // The player may have closed the window while writes ran; nothing is drawn into a
                // card that is gone.
                if (!IsOpen) return;
                if (result != WriteResult.Ok)
                {
                    // On a failed write, the weeks that did land are still recorded before the
                    // error is shown.
                    Written(due, written);
                    ShowResult(due, written, result);
                    return;
                }
                // A successful write is checked again by Confirm; only a confirmed result records
                // the weeks as written.
                Confirm(due, final =>
                {
                    if (final != WriteResult.Ok)
                    {
                        ShowResult(due, written, final);
                        return;
                    }
                    Written(due, written);
                    // The per-week callback only marks the previous week as written, so the last
                    // one is marked here.
                    if (lastShown >= 0) season.Mark(lastShown, true);
                    season.Count.text = Texts.Of("WeeksApproved", weeks.Count(InGame), weeks.Count);
                    title.text = Texts.Of("AppliedTitle").ToUpperInvariant();
                    counter.text = "";
                    weekWords.text = "";
                    fill.style.backgroundColor = Ui.Lime;
                    // A caller-supplied finished callback replaces the default done footer.
                    if (finished != null)
                    {
                        finished(written);
                        return;
                    }
                    card.Remove(foot);
                    card.Add(DoneFoot(
                        Texts.Of("AppliedSeasonTitle", written),
                        Texts.Of("AppliedSeasonDetail", WeekView.DayMonth(due[0].Item1), WeekView.DayMonth(due[written - 1].Item1))));
                }, false);
            }),
            perWeek,
            index =>
            {
                // The started callback fires once, when the first week begins.
                if (index == 0) started?.Invoke();
                var monday = due[index].Item1;
                var days = ShownDays(monday);
                var at = weeks.ToList().IndexOf(monday);
                // Moving to a new week re-marks the one shown before it as written.
                if (lastShown >= 0) season.Mark(lastShown, true);
                lastShown = at;
                selected = at;
                season.Select(at);
                counter.text = Texts.Of("ApplyingCount", index + 1, due.Count);
                weekWords.text = WeekView.WeekSpan(monday);
                holder.Clear();

                var landing = new List<(int, VisualElement)>();
                var side = Ui.Column(null, null);
                side.Add(Ui.Margin(Ui.Semi(Texts.Of("WeekNumber"), 11.5f, Ui.Dim), 0f, 0f, 2f, 0f));
                side.Add(Ui.Text(Texts.Of("ApplyingCount", index + 1, due.Count), 24f, Ui.White, true));
                side.Add(Ui.Margin(Ui.Text(WeekView.TypeName(TypeOf(monday)), 12f, Ui.Dim, false), 4f, 0f, 0f, 0f));
                holder.Add(WeekView.CalendarRow(monday, today, days, MatchLabels(monday), side, 35f, null, null, false, null, null, landing));

                // Staggers the landings so they cover 55% of a week's time; with 21 elements and 2
                // seconds, each starts 2 * 0.55 / 21 ≈ 0.052 s after the last.
                var step = perWeek * 0.55f / Math.Max(1, landing.Count);
                for (var i = 0; i < landing.Count; i++)
                {
                    // i / 3 assumes three landing elements per day, so element 7 belongs to day 2.
                    // Only days after today animate.
                    if (monday.AddDays(i / 3) > today) Ui.Land(landing[i].Item2, i * step, perWeek * 0.6f);
                }
                // Board rows are indexed like due, so the writer's index picks the matching row of
                // cells.
                var cells = rows[index];
                for (var i = 0; i < cells.Count; i++)
                {
                    var (cell, colour) = cells[i];
                    // Past days carry no colour from BoardRows and stay grey.
                    if (colour is Color shade)
                    {
                        cell.style.backgroundColor = shade;
                        Ui.Land(cell, i * step, perWeek * 0.5f);
                    }
                }
            },
            false);
    }

    /// <summary>
    /// The board under the progress bar: a header of day names, then one row
    /// per due week with three cells a day. Past days keep no colour to land.
    /// </summary>
    private static List<List<(VisualElement Cell, Color? Colour)>> BoardRows(List<(DateOnly, int[][])> due, VisualElement board)
    {
        var header = Ui.Row(null, null);
        // The 58-pixel offset matches the width of the date box on each row, so the day names sit
        // over their columns.
        header.style.marginLeft = 58f;
        header.style.marginBottom = 3f;
        for (var day = 0; day < 7; day++)
        {
            var name = Ui.Grow(Ui.Box(null, null, null), 1f);
            if (day > 0) name.style.marginLeft = 6f;
            name.Add(Ui.Semi(Texts.Of("Day" + day), 10.5f, Ui.Mute));
            header.Add(name);
        }
        board.Add(header);

        var rows = new List<List<(VisualElement Cell, Color? Colour)>>();
        var list = Ui.Grow(Ui.Column(null, null), 1f);
        var dates = new List<Label>();
        VisualElement? firstRow = null;
        foreach (var (monday, days) in due)
        {
            var row = Ui.Grow(Ui.Row(null, null), 1f);
            firstRow ??= row;
            row.style.alignItems = Align.Stretch;
            row.style.maxHeight = 22f;
            row.style.marginBottom = 2f;
            var dateBox = Ui.Row(58f, null);
            dateBox.style.alignItems = Align.Center;
            var date = Ui.Text(WeekView.DayMonth(monday), 10.5f, Ui.Dim, false);
            // Dates start hidden; the geometry callback below shows only some of them.
            date.style.visibility = Visibility.Hidden;
            dates.Add(date);
            dateBox.Add(date);
            row.Add(dateBox);

            var cells = new List<(VisualElement Cell, Color? Colour)>();
            for (var day = 0; day < 7; day++)
            {
                var dayBox = Ui.Grow(Ui.Row(null, null), 1f);
                dayBox.style.alignItems = Align.Stretch;
                if (day > 0) dayBox.style.marginLeft = 6f;
                // Today counts as past, so its cells get no colour to land.
                var past = monday.AddDays(day) <= today;
                // An id of 500 anywhere in a day's slots makes the whole day use match-day
                // colours.
                var matchDay = days[day].Contains(SessionCatalog.Match);
                for (var slot = 0; slot < 3; slot++)
                {
                    var cell = Ui.Grow(Ui.Box(null, null, null), 1f);
                    if (slot > 0) cell.style.marginLeft = 1f;
                    Ui.Round(cell, 2f);
                    cell.style.backgroundColor = Ui.Hex("#333333");
                    dayBox.Add(cell);
                    // The list of cells is flat, seven days times three slots, in the same order
                    // the per-week callback walks.
                    cells.Add((cell, past ? null : CellColor(days[day][slot], matchDay)));
                }
                row.Add(dayBox);
            }
            list.Add(row);
            rows.Add(cells);
        }
        board.Add(list);
        // Only every so many dates fit once the rows have a height.
        list.RegisterCallback<GeometryChangedEvent>(DelegateSupport.ConvertDelegate<EventCallback<GeometryChangedEvent>>(
            new Action<GeometryChangedEvent>(_ =>
            {
                if (firstRow == null) return;
                // The 2 added to the height is each row's bottom margin. The result, for example
                // 3, shows dates on rows 0, 3, 6 and so on.
                var every = SeasonRules.LabelEvery(firstRow.layout.height + 2f, 14f);
                for (var i = 0; i < dates.Count; i++)
                {
                    dates[i].style.visibility = i % every == 0 ? Visibility.Visible : Visibility.Hidden;
                }
            })), TrickleDown.NoTrickleDown);
        return rows;
    }

    private static Color CellColor(int id, bool matchDay)
    {
        // Slot 500 is always white, regardless of match day.
        if (id == SessionCatalog.Match) return Ui.White;
        var (main, accent, _, _) = WeekView.ColorsOf(id, matchDay);
        // Ids 300 and 402 take the accent colour; every other id takes the main one.
        return id is SessionCatalog.Rest or SessionCatalog.Travel ? accent : main;
    }

    private static bool calendarChosen
    {
        // Reads false whenever no team is selected.
        get => current != null && CalendarDone(current.Plan);
        set
        {
            // Setting the value with no team selected is silently dropped.
            if (current != null) current.Plan.CalendarChosen = value;
        }
    }

    /// <summary>True once the window is on screen.</summary>
    public static bool IsOpen => backdrop?.panel != null;

    public static event Action<TeamFacts, IReadOnlyList<DateOnly>>? Approved;

    public static void Tick()
    {
        // Records the longest frame seen while loading or reading squads.
        if (loading || squadsReading) slowestFrame = Math.Max(slowestFrame, Time.unscaledDeltaTime);
        TickMentoring();
        // A read-ahead deferred by ReadAhead(true) runs here, once the window opens or the screen
        // watch has waited long enough.
        if (aheadWaiting && (IsOpen || ScreenWatch.LookingFor >= QuietBeforeReadAhead)) ReadAhead(waitForQuiet: false);
        // Escape is ignored while weeks are being written, so the progress board can't be torn
        // down mid-write.
        if (!IsOpen || WeekWriter.Busy) return;
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;
        // Escape closes the innermost layer first: the floating element, then the modal, then the
        // window.
        if (floating != null) HideFloating();
        else if (modal != null) { modal.RemoveFromHierarchy(); modal = null; }
        else Close();
    }

    public static void Close()
    {
        // Everything tied to the shown window is dropped, so the next Open starts from nothing.
        backdrop?.RemoveFromHierarchy();
        modal = null;
        floating = null;
        card = null;
        backdrop = null;
        PlayerPhotos.Release();
        current = null;
        mentorInput = null;
        mentorStage = null;
        mentorGenerated = mentorProposal = false;
        // Alerts are recounted so the entry points reflect the state at close.
        EntryPoints.SetAlerts(AlertCount());
    }

    public static void OpenPlan(VisualElement over) => Open(over, Page.Plan, null, false, false);

    public static void OpenWeek(VisualElement over, DateOnly? week, bool compare) => Open(over, Page.Week, week, compare, true);

    private static void Open(VisualElement over, Page wanted, DateOnly? wantedWeek, bool compare, bool message)
    {
        // Closing first makes Open safe to call while the window is already showing.
        Close();
        fromMessage = message;
        openedOver = over;
        if (!Shell(over)) return;
        page = wanted;
        comparing = compare;
        chargeWarned.Clear();
        entering = false;
        notice = null;
        gameWeeks.Clear();
        calendarOnScreen = CalendarScreen.OnScreen;
        // With the first team's data already cached, it is shown at once and read again
        // afterwards.
        if (!loading && teams.Count > 0 && data.ContainsKey(teams[0].UniqueId))
        {
            SelectTeam(teams[0], wantedWeek);
            ReadAgain(current);
            return;
        }
        ShowMessage(Texts.Of("Reading"));
        Load(() =>
        {
            // Loading is asynchronous, so the window may have closed before it finishes.
            if (!IsOpen) return;
            if (teams.Count == 0)
            {
                ShowMessage(Texts.Of("ReadFailed"));
                return;
            }
            // Prefers the team stored in reopenTeam and falls back to the first team.
            SelectTeam(teams.FirstOrDefault(t => t.UniqueId == reopenTeam) ?? teams[0], wantedWeek);
        });
    }

    /// <summary>
    /// Read the club ahead of the window being opened. Asked to wait, it only
    /// marks itself as waiting; otherwise it reads now unless the window is open.
    /// </summary>
    public static void ReadAhead(bool waitForQuiet = true)
    {
        // Asked to wait, it only sets the flag that Tick checks; a direct call with false clears
        // the flag and reads.
        aheadWaiting = waitForQuiet;
        if (waitForQuiet || IsOpen) return;
        WhenRead(
            stale: () => Load(() =>
            {
                EntryPoints.SetAlerts(AlertCount());
                // Warming happens only once per run, after the first stale read.
                if (warmed) return;
                warmed = true;
                // Warm the two pages, one a little after the other.
                GameData.After(0.05f, () => DrawUnseen(Page.Plan));
                GameData.After(0.15f, () => DrawUnseen(Page.Week));
            }),
            fresh: () => EntryPoints.SetAlerts(AlertCount()));
    }

    /// <summary>
    /// Fresh when what was read still belongs to the same club, manager and
    /// day and isn't too old; stale otherwise.
    /// </summary>
    private static void WhenRead(
        Action stale, Action fresh)
    {
        // A read older than RereadEvery (300 s) is stale without asking the game anything.
        if (loading || teams.Count == 0 || Time.unscaledTime - readAt > RereadEvery) { stale(); return; }
        GameRead.Owner((club, manager) =>
        {
            if (club != clubOwner || manager != managerOwner) { stale(); return; }
            GameRead.Today(date =>
            {
                // A missing game date compares as the default date, which is fresh only when today
                // is also unset.
                if (date.GetValueOrDefault() == today) fresh();
                else stale();
            });
        });
    }

    /// <summary>
    /// Draw a page into a card that is never shown, so the first real opening
    /// finds it warmed.
    /// </summary>
    private static void DrawUnseen(Page wanted)
    {
        // Draws nothing while the window is open, while loading, or without the first team's data
        // and a known today.
        if (IsOpen || loading || teams.Count == 0 || !data.TryGetValue(teams[0].UniqueId, out var shown) || today == default) return;
        // With no matches, the week range has no end date.
        var to = shown.Matches.Count == 0 ? null : (DateOnly?)shown.Matches[^1].Date;
        weeks = SeasonRules.Weeks(today, to);
        selected = 0;
        card = Ui.Column(WindowWidth, WindowHeight);
        current = shown;
        try
        {
            if (wanted == Page.Plan) DrawPlan();
            else DrawWeek();
        }
        catch (Exception failure)
        {
            TrainingAssistantPlugin.Logger.LogWarning(
                $"[Training] drawing ahead: {failure.GetType().Name}: {failure.Message}");
        }
        // card and current are reset so the drawing leaves no trace of a window.
        card = null;
        current = null;
        stripsShown.Clear();
        areaRows.Clear();
    }

    /// <summary>How long, in seconds, a read is trusted before it's read again.</summary>
    private const float RereadEvery = 300f;

    /// <summary>
    /// Read one team's tactic, fitness, cohesion, matches and current week.
    /// </summary>
    private static void ReadTeam(TeamData teamData, Action<TeamData> done)
    {
        var team = teamData.Team;
        GameRead.Tactic(team, (tactic, fitness) =>
        {
            teamData.Tactic = tactic;
            teamData.Fitness = fitness;
            GameRead.Cohesion(team, cohesion =>
            {
                teamData.Cohesion = cohesion;
                // Until today is known, matches are read from a fixed early date, and the first
                // match date then becomes today.
                GameRead.Matches(team, today == default(DateOnly) ? new DateOnly(2000, 1, 1) : SeasonRules.MondayOf(today), (matches, firstLeague) =>
                {
                    teamData.Matches = matches;
                    teamData.FirstLeagueMatch = firstLeague;
                    if (today == default(DateOnly) && matches.Count > 0) today = matches[0].Date;
                    GameRead.CurrentWeek(team, names =>
                    {
                        teamData.CurrentWeekNames = names;
                        // Forgets the cached current week so that it is read afresh.
                        knownWeeks.Remove((team.UniqueId, Key(SeasonRules.MondayOf(today))));
                        teamData.Read = true;
                        // A tactic read again is a new grid to set up, or a
                        // lost one to say so about - nothing carries over.
                        teamData.TacticCardBuilt = null;
                        // done runs only after all four reads have finished, in order: tactic,
                        // cohesion, matches, current week.
                        done(teamData);
                    });
                });
            });
        });
    }

    /// <summary>
    /// What a team looks like for telling whether a read changed anything:
    /// who controls it, its tactic, and its match days.
    /// </summary>
    private static string Stamp(TeamData team) =>
        $"{team.Team.HumanControlled}|{(team.Tactic == null ? "" : Warnings.Signature(team.Tactic) + Warnings.AreaOrder(team.Tactic) + team.Tactic.Overall.ToString())}|{string.Join(",", team.Matches.Select(m => m.Date.DayNumber.ToString() + m.Venue))}";

    /// <summary>
    /// How many things about the first team want the player's attention: a
    /// tactic warning, mentoring that arrived, and approved weeks that moved.
    /// </summary>
    public static int AlertCount()
    {
        // Alerts cover only the first team, and count 0 until that team's data has been read. The
        // most they can reach is 3.
        var first = teams.FirstOrDefault(t => t.FirstTeam);
        if (first == null || plan == null || !data.TryGetValue(first.UniqueId, out var team) || !team.Read) return 0;
        var count = team.Tactic != null && Warnings.TacticWarning(team.Plan, team.Tactic) ? 1 : 0;
        if (mentorArrived.Count > 0) count++;
        return count + (WeeksMoved(team).Count > 0 ? 1 : 0);
    }

    private static IReadOnlyList<string> WeeksMoved(TeamData team)
    {
        // With today unknown, the cut-off is the default date, so every approved week is kept.
        var monday = today == default ? default : SeasonRules.MondayOf(today);
        // Approved weeks are stored as strings and parsed back here; each key must appear once,
        // because ToDictionary throws on a repeated key.
        var fixtures = team.Plan.Approved
            .Select(DateOnly.Parse)
            .Where(week => week >= monday)
            .ToDictionary<DateOnly, string, IReadOnlyList<Fixture>>(week => Key(week), week => FixturesOf(team, week));
        return Warnings.WeeksToRedo(team.Plan, fixtures);
    }
}
