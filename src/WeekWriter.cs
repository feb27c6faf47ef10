/*
 * Sends planned weeks of training into the game's calendar as events of the game's interop bridge,
 * or saves a schedule file when no calendar can be read. Before any week is sent, GetReady must
 * have clicked a session cell, waited for the game's card, and closed it once for that calendar;
 * ApplyAll refuses with NoCalendarOnScreen until then. ApplyAll reads the calendar and has
 * MakeMissingSchedules make any missing named schedules. Send then walks the weeks one at a time with a
 * pause between them, and SendWeek builds each week's events from records keyed by field ids. The
 * shared writing counter and preparing flag make Busy true while work is under way, and
 * cardsOpened remembers opened cards until ForgetCard clears it.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Core;
using SI.Interop;

namespace TrainingAssistant;

/// <summary>
/// Writes weeks into the game's training calendar.
///
/// Once the game's card has been opened for a team's calendar, weeks are sent
/// to the calendar as events of the game's interop bridge: a named schedule
/// first where the week takes one, then each day's sessions, then a commit.
/// When the calendar cannot be read, the week is saved as a schedule file in
/// the game's Schedules folder for the player to import.
/// </summary>
internal static class WeekWriter
{
    /// <summary>
    /// Event ids sent to the bridge. BeginEdit and SelectSession carry the record from SelectData,
    /// ConfirmSession carries the one from ConfirmData, and CommitWeek carries the empty value from
    /// NoData.
    /// </summary>
    private const uint BeginEdit = 1222759635;                         // date [, slot, type]
    private const uint SelectSession = 1483633258;                     // date, slot?, type
    private const uint ConfirmSession = 3824478846;                    // type
    private const uint CommitWeek = 4108082463;                        // –
    /// <summary>
    /// Sent with no data to drop an edit begun by BeginEdit. Send uses it after an event throws,
    /// and DevUnlock uses it once its wait ends.
    /// </summary>
    private const uint CancelWeek = 4108082471;
    /// <summary>
    /// TakeControl sends this to the group reference and then sends CommitTeamSettings to the
    /// session reference, in that order.
    /// </summary>
    private const uint TakeResponsibilityGroup = 142;                  // group settings
    private const uint CommitTeamSettings = 1733778041;
    /// <summary>
    /// Keys of the records built below: SelectData fills all three, while ConfirmData fills only
    /// the session type.
    /// </summary>
    private const uint DateField = 1131498817;
    private const uint SessionIndexField = 1382758229;
    private const uint SessionTypeField = 1330735726;

    /// <summary>
    /// How many writes are under way; another waits while one is.
    /// </summary>
    private static int writing;

    /// <summary>
    /// When set, weeks are not sent to the game but counted as if they were.
    /// </summary>
    public static bool Rehearsal;

    /// <summary>
    /// Set only by SaveFile on success, to the file name without its extension; later writes
    /// through the calendar leave it as it was.
    /// </summary>
    public static string? LastFileName { get; private set; }
    /// <summary>
    /// Set by Send when an event throws and by SaveFile when saving fails; nothing here clears it.
    /// </summary>
    public static string? LastError { get; private set; }
    /// <summary>
    /// ApplyAll ignores this when called with alongside set, so a caller can write while its own
    /// preparation still counts as busy.
    /// </summary>
    public static bool Busy => writing > 0 || preparing;

    /// <summary>
    /// The key an opened card is remembered by: the calendar's game session
    /// and team.
    /// </summary>
    private static (long Session, long Team) CardKey(InteropReference calendar) =>
        (FieldOf(calendar, GameSessionField), FieldOf(calendar, CalendarTeamField));

    /// <summary>
    /// Whether the game's card for this calendar has been opened since the
    /// opened cards were last forgotten.
    /// </summary>
    public static bool CardWasOpened(InteropReference calendar) =>
        cardsOpened.Contains(CardKey(calendar));

    /// <summary>
    /// Reads one id/value pair of a reference by a linear search over m_id. The first matching id
    /// wins, and an absent field reads as 0, so two references that lack both key fields share the
    /// card key (0, 0).
    /// </summary>
    private static long FieldOf(InteropReference reference, uint field)
    {
        var pairs = reference.m_id;
        for (var p = 0; p < pairs.Count; p++)
        {
            if (pairs[p].ID == field) return pairs[p].Value;
        }
        return 0;
    }

    /// <summary>
    /// Opens the card once per calendar; once open it serves every later
    /// command.
    /// </summary>
    private static void OpenCardOnce(TeamFacts team, InteropReference calendar, bool viaMenu, Action<bool> done)
    {
        // A card already opened for this session and team ends the call at once with success, and
        // nothing on screen is touched.
        if (CardWasOpened(calendar)) { done(true); return; }
        // When not forced through the menu and the team's calendar is the one shown, a visible
        // session cell is clicked directly. If no cell is found, the code falls through to
        // navigating to the team's screen.
        if (!viaMenu && OnItsCalendar(team))
        {
            var cell = VisibleSession();
            if (cell != null) { OpenCard(team, calendar, cell, done); return; }
        }
        // Otherwise the team's screen is shown first.
        TeamScreens.GoTo(team, shown =>
        {
            // A failed navigation reports false. GetReady's callback then clears the preparing
            // flag.
            if (!shown) { done(false); return; }
            var cell = VisibleSession();
            if (cell == null)
            {
                TrainingAssistantPlugin.Logger.LogWarning(
                    $"[Training] no session of the calendar on screen: the game's card could not be opened; {WhyNoSession()}");
                done(false);
            }
            else { OpenCard(team, calendar, cell, done); }
        });
    }

    /// <summary>
    /// Compares what PlanWindow.Uncovered returns for the active team name: null stands for the
    /// first team's calendar, and any other team needs that value to equal its own name.
    /// </summary>
    private static bool OnItsCalendar(TeamFacts team)
    {
        var active = PlanWindow.Uncovered(TeamScreens.ActiveTeamName);
        return team.FirstTeam ? active == null : active == team.Name;
    }

    /// <summary>
    /// Clicks a session cell of the calendar, waits for the card to show, then
    /// closes it through its cancel button and remembers it as opened.
    /// </summary>
    private static void OpenCard(TeamFacts team, InteropReference calendar, SIButton cell, Action<bool> done)
    {
        // The click opens the card. Wait then polls every frame through GameData.After(0, …) until
        // the cancel button appears or GameData.WaitedLongEnough judges that CardPatience has
        // passed.
        cell.SimulateButtonClick();
        var started = UnityEngine.Time.unscaledTime;
        var startedFrame = UnityEngine.Time.frameCount;
        void Wait()
        {
            var cancel = CardCancelButton();
            if (cancel == null)
            {
                if (!GameData.WaitedLongEnough(started, startedFrame, CardPatience))
                { GameData.After(0, Wait); return; }
                TrainingAssistantPlugin.Logger.LogWarning(
                    $"[Training] the game's card did not open in {UnityEngine.Time.unscaledTime - started:0.0} s and {UnityEngine.Time.frameCount - startedFrame} frames");
                done(false);
                return;
            }
            // Timing restarts once the card shows. Closed keeps waiting while either limit is
            // unmet, so the card stays up for at least CardSeconds and at least CardFrames frames,
            // e.g. 0.5 s and 10 frames.
            var shownAt = UnityEngine.Time.unscaledTime;
            var shownFrame = UnityEngine.Time.frameCount;
            void Closed()
            {
                if (UnityEngine.Time.unscaledTime - shownAt < CardSeconds
                    || UnityEngine.Time.frameCount - shownFrame < CardFrames)
                { GameData.After(0, Closed); return; }
                // The key is recorded only after the cancel click. The timeout path never records
                // it, so the next GetReady tries again.
                cancel.SimulateButtonClick();
                cardsOpened.Add(CardKey(calendar));
                TrainingAssistantPlugin.Logger.LogInfo(
                    $"[Training] the card of {team.Name} opened in {(UnityEngine.Time.unscaledTime - started) * 1000:0} ms");
                // done is deferred by 0.05 s so that the card's closing gets under way before the
                // caller goes on.
                GameData.After(0.05f, () => done(true));
            }
            GameData.After(0, Closed);
        }
        GameData.After(0, Wait);
    }

    /// <summary>
    /// Whether a write is being prepared, so that another is not started on
    /// top of it.
    /// </summary>
    private static bool preparing;

    private const uint GameSessionField = 1198877028;
    private const uint CalendarTeamField = 1415930221;          // the calendar's team

    /// <summary>
    /// Makes sure the game's card has been opened for the team's calendar.
    /// </summary>
    public static void GetReady(TeamFacts team, Action<bool> done, bool viaMenu = false)
    {
        // A second call made while one is preparing fails at once instead of queueing, and it
        // leaves the first call's flag alone.
        if (preparing) { done(false); return; }
        preparing = true;
        GameRead.Calendar(team, value =>
        {
            // An absent value, a null one, or one that is not an InteropReference all become null
            // here.
            var calendar = value?.IsNull == false ? value.Get()?.TryCast<InteropReference>() : null;
            // Every exit clears preparing before calling done, so Busy drops even when the card is
            // never opened.
            if (calendar == null) { preparing = false; done(false); return; }
            OpenCardOnce(team, calendar, viaMenu, opened =>
            {
                preparing = false;
                done(opened);
            });
        });
    }

    /// <summary>
    /// Empties the whole set, so every calendar's card must be opened again through GetReady before
    /// ApplyAll will write to it.
    /// </summary>
    public static void ForgetCard() => cardsOpened.Clear();

    /// <summary>
    /// The class of the calendar's training-session cells.
    /// </summary>
    private const string SessionCellClass = "calendar-training-session-gradient-element";

    private static IEnumerable<SIButton> SessionButtons()
    {
        // Looks two levels below each cell with the session class: at the cell's children and at
        // their children. Each element is checked once.
        foreach (var cell in GameUi.WithClass(SessionCellClass))
        foreach (var child in GameUi.Children(cell))
        foreach (var within in new[] { child }.Concat(GameUi.Children(child)))
        {
            var button = within.TryCast<SIButton>();
            // Only buttons that are enabled through their ancestors and that GameUi.IsShown
            // accepts are yielded, in tree order.
            if (button != null && button.enabledInHierarchy && GameUi.IsShown(button)) yield return button;
        }
    }

    /// <summary>The last of the calendar's shown session buttons that is on
    /// top, looked for with the plan window uncovered.</summary>
    public static SIButton? VisibleSession() =>
        PlanWindow.Uncovered(() =>
            SessionButtons().Reverse().FirstOrDefault(GameUi.IsOnTop));

    /// <summary>The counts of session cells and buttons at each step, and what
    /// lies over the last shown button, for the log.</summary>
    public static string WhyNoSession() =>
        PlanWindow.Uncovered(() =>
        {
            var cells = GameUi.WithClass(SessionCellClass);
            // Repeats the walk of SessionButtons, but keeps the list after each filter so the log
            // shows at which step the buttons drop out.
            var buttons = cells.SelectMany(GameUi.Children).SelectMany(child =>
                new[] { child }.Concat(GameUi.Children(child)))
                .Select(e => e.TryCast<SIButton>()).Where(b => b != null).ToList();
            var enabled = buttons.Where(b => b!.enabledInHierarchy).ToList();
            var shown = enabled.Where(GameUi.IsShown).ToList();
            // Picks the element under the centre of the last shown button to tell what covers it.
            // It is null when no button is shown or the button has no panel.
            var over = shown.LastOrDefault()?.panel?.Pick(shown.Last()!.worldBound.center);
            return $"{cells.Count} cells, {buttons.Count} buttons, {enabled.Count} enabled, {shown.Count} shown, {shown.Count(GameUi.IsOnTop)} on top; over the last shown: {(over == null ? "nothing" : GameUi.Describe(over))}";
        });

    /// <summary>
    /// Searches from each shown element named "confirm" through its parent and up to three further
    /// ancestors. It returns the first descendant named "cancel" that is an SIButton, or null when
    /// no such button is found.
    /// </summary>
    private static SIButton? CardCancelButton()
    {
        foreach (var confirm in GameUi.Named(CardConfirmName).Where(GameUi.IsShown))
        {
            var dialog = confirm.hierarchy.parent;
            for (int up = 0; up < 4 && dialog != null; up++, dialog = dialog.hierarchy.parent)
            {
                foreach (var descendant in GameUi.Descendants(dialog))
                {
                    if (descendant.name != CardCancelName) continue;
                    var button = descendant.TryCast<SIButton>();
                    if (button != null) return button;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Sends every week of the plan to the team's calendar. The named
    /// schedules that are missing are made first. <paramref name="done"/> is
    /// called with the number of weeks sent and the result; without a
    /// calendar the first week is saved as a file instead.
    /// </summary>
    public static void ApplyAll(
        TeamFacts team,
        IReadOnlyList<(DateOnly Week, int[][] Days)> weeks,
        DateOnly today,
        IReadOnlyDictionary<DateOnly, string>? scheduleNames,
        Action<int, WriteResult> done,
        float secondsBetween = 0,
        Action<int>? showing = null,
        bool alongside = false)
    {
        // A team that is not human controlled is refused before anything is read, and the count is
        // 0.
        if (!team.HumanControlled) { done(0, WriteResult.NotInCharge); return; }
        // An empty plan is refused too, and the writing counter is not touched.
        if ((Busy && !alongside) || weeks.Count == 0) { done(0, WriteResult.NotEditable); return; }
        // Every exit path decrements this once: no calendar, no opened card, the end of Send, or
        // an exception in Send.
        writing++;
        GameRead.Calendar(team, value =>
        {
            var target = value?.IsNull == false ? value.Get()?.TryCast<InteropReference>() : null;
            if (target == null)
            {
                writing--;
                // Without a calendar only the first week is saved. The count passed is 0 whatever
                // the file result.
                done(0, SaveFile(team, weeks[0].Week, weeks[0].Days));
                return;
            }
            if (!CardWasOpened(target))
            {
                writing--;
                done(0, WriteResult.NoCalendarOnScreen);
                return;
            }
            // Weeks that take a schedule and have a name for it.
            var named = weeks.Select(w => w.Week)
                .Where(w => WeekSlots.TakesSchedule(w, today)
                    && (scheduleNames?.ContainsKey(w) ?? false)).ToList();
            // A rehearsal makes no schedule either, as it sends nothing to the game.
            if (named.Count == 0 || Rehearsal) { Send(target, weeks, today, done, secondsBetween, showing); return; }
            // The list is read against the first named week's date. Distinct makes sure that a
            // name shared by several weeks is made only once.
            MakeMissingSchedules(team, named[0], named.Select(w => scheduleNames![w]).Distinct().ToList(),
                (listed, control) =>
                {
                    // A week whose name is still missing from the list after making is left out,
                    // so Send writes its sessions without a schedule.
                    var schedules = named.Where(w => listed.ContainsKey(scheduleNames![w]))
                        .ToDictionary(w => w, w => listed[scheduleNames![w]]);
                    Send(target, weeks, today, done, secondsBetween, showing, schedules, control);
                });
        });
    }

    /// <summary>
    /// Makes the named schedules that are not on the team's list yet, then
    /// reports the list as read again.
    /// </summary>
    private static void MakeMissingSchedules(TeamFacts team, DateOnly week, IReadOnlyList<string> names,
        Action<IReadOnlyDictionary<string, TypedValue>, TypedValue?> done)
    {
        // The date of the first named week serves for both reads of the list.
        var date = TypedValue.Create(DateForTheGame(week));
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        GameRead.Schedules(team, date, (listed, control) =>
        {
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] {listed.Count} schedules on the list, read in {(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000 / System.Diagnostics.Stopwatch.Frequency} ms");
            // Names are matched against the list's keys as given; any name already present is not
            // made again.
            var missing = names.Where(name => !listed.ContainsKey(name)).ToList();
            if (missing.Count == 0) { done(listed, control); return; }
            // Making schedules needs the custom-schedule draft. Without it the list is reported as
            // first read, and the missing names stay missing.
            GameRead.CustomSchedule(team, custom =>
            {
                var draft = custom?.IsNull == false ? custom.Get()?.TryCast<InteropReference>() : null;
                if (draft == null)
                {
                    TrainingAssistantPlugin.Logger.LogWarning("[Training] no draft to make the plugin's schedules with");
                    done(listed, control);
                    return;
                }
                // Make works through the missing names one at a time: it sends NewCustomSchedule
                // on the draft, names the draft, and then sends CreateCustomSchedule with the name
                // only if the naming was written.
                var index = 0;
                void Make()
                {
                    if (index >= missing.Count)
                    {
                        // After the last name, a 0.5 s pause comes before the list is read again.
                        // The caller gets this fresh list and control, not the first ones.
                        GameData.After(ScheduleOnList, () => GameRead.Schedules(team, date, (after, afterControl) =>
                        {
                            foreach (var name in missing)
                            {
                                if (after.ContainsKey(name))
                                    TrainingAssistantPlugin.Logger.LogInfo($"[Training] schedule {name} made");
                                else TrainingAssistantPlugin.Logger.LogWarning(
                                    $"[Training] schedule {name} not on the list after making it");
                            }
                            done(after, afterControl);
                        }));
                        return;
                    }
                    var made = missing[index++];
                    try
                    {
                        Interop().SendEvent(NewCustomSchedule, draft, NoData());
                    }
                    catch (Exception ex)
                    {
                        TrainingAssistantPlugin.Logger.LogWarning($"[Training] schedule {made}: {ex.Message}");
                        // A failed NewCustomSchedule skips straight to the next name, which is
                        // called synchronously from inside the catch.
                        Make();
                        return;
                    }
                    GameRead.NameCustomSchedule(team, made, wrote =>
                    {
                        try
                        {
                            if (wrote)
                                Interop().SendEvent(CreateCustomSchedule, draft,
                                    TypedValue.Create(made));
                        }
                        catch (Exception ex)
                        {
                            TrainingAssistantPlugin.Logger.LogWarning($"[Training] schedule {made}: {ex.Message}");
                        }
                        // The read after the pause decides what is held.
                        Make();
                    });
                }
                Make();
            });
        });
    }

    private const uint NewCustomSchedule = 1132029239;
    private const uint CreateCustomSchedule = 827224151;
    private const uint ApplySchedule = 1632595570;
    private const uint ScheduleDataField = 1702257780;
    private const uint ScheduleControlField = 1832409396;
    private const uint DeleteCustomSchedule = 1632055349;
    private const uint ScheduleIdField = 1970170212;

    private const float ScheduleOnList = 0.5f;

    private static void Send(InteropReference target,
        IReadOnlyList<(DateOnly Week, int[][] Days)> weeks, DateOnly today,
        Action<int, WriteResult> done, float secondsBetween, Action<int>? showing,
        IReadOnlyDictionary<DateOnly, TypedValue>? schedules = null,
        // The control read together with the schedule list.
        TypedValue? control = null)
    {
        // Weeks are sent in list order. written counts only the weeks whose SendWeek returned
        // true.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var index = 0;
        var written = 0;
        void Next()
        {
            if (index >= weeks.Count)
            {
                writing--;
                TrainingAssistantPlugin.Logger.LogInfo(
                    $"[Training] {written} weeks sent to the game in {(System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000 / System.Diagnostics.Stopwatch.Frequency} ms");
                // Written when at least one week had slots to send, and Unchanged when every week
                // had none.
                done(written, written > 0 ? WriteResult.Written : WriteResult.Unchanged);
                return;
            }
            try
            {
                // showing gets the index of the week about to be sent, before the index is
                // advanced.
                showing?.Invoke(index);
                var (week, days) = weeks[index++];
                // The named schedule is sent only for a week that has one.
                TypedValue? schedule = null;
                // schedule stays null for a week with no entry, so that week gets no schedule
                // event.
                schedules?.TryGetValue(week, out schedule);
                if (SendWeek(target, week, days, today, schedule, control)) written++;
                // The next week waits secondsBetween seconds. A throw ends the loop in the catch
                // below, and later weeks are never sent.
                GameData.After(secondsBetween, Next);
            }
            catch (Exception ex)
            {
                // Cancels whatever edit was begun.
                try { Interop().SendEvent(CancelWeek, target, NoData()); } catch { }
                // The counter is released here as well, and done reports the weeks already written
                // along with Failed.
                writing--;
                LastError = ex.Message;
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] events failed: {ex.GetType().Name}: {ex.Message}");
                done(written, WriteResult.Failed);
            }
        }
        Next();
    }

    /// <summary>
    /// Sends one week to the calendar: the named schedule where the week takes
    /// one, then every slot to write, then the commit. Returns whether there
    /// was anything to send.
    /// </summary>
    private static bool SendWeek(InteropReference target, DateOnly week, int[][] days, DateOnly today,
        TypedValue? schedule = null, TypedValue? control = null)
    {
        // Each slot is a (Date, Slot, Session) tuple from WeekSlots.ToWrite. A week with none
        // sends nothing and is not counted as written.
        var slots = WeekSlots.ToWrite(week, days, today);
        if (slots.Count == 0) return false;
        // Rehearsal counts the week as sent without any event reaching the game.
        if (Rehearsal) return true;
        var interop = Interop();
        // The schedule event needs both the schedule and the control, and the week must still take
        // a schedule on this day.
        if (schedule != null && control != null && WeekSlots.TakesSchedule(week, today))
        {
            // The schedule goes first, the sessions after it.
            interop.SendEvent(ApplySchedule, target, ScheduleData(schedule, week, control));
        }
        // The edit begins at the first slot. Each slot is then selected and confirmed, and one
        // commit follows. For example, two slots send 1 + 2×2 + 1 = 6 events, plus one more when a
        // schedule is applied.
        interop.SendEvent(BeginEdit, target, SelectData(slots[0].Date, slots[0].Slot, slots[0].Session));
        foreach (var (date, slot, session) in slots)
        {
            interop.SendEvent(SelectSession, target, SelectData(date, slot, session));
            interop.SendEvent(ConfirmSession, target, ConfirmData(session));
        }
        interop.SendEvent(CommitWeek, target, NoData());
        return true;
    }

    /// <summary>
    /// Takes the training responsibility through the group widget and commits
    /// the team settings.
    /// </summary>
    public static void TakeControl(TeamFacts team, Action<bool> done)
    {
        // Both references come from one read. If either is missing, nothing is sent.
        GameRead.TrainingResponsibility(team, (group, session) =>
        {
            var groupRef = group?.IsNull == false ? group.Get()?.TryCast<InteropReference>() : null;
            var sessionRef = session?.IsNull == false ? session.Get()?.TryCast<InteropReference>() : null;
            if (groupRef == null || sessionRef == null) { done(false); return; }
            try
            {
                Interop().SendEvent(TakeResponsibilityGroup, groupRef, NoData());
                Interop().SendEvent(CommitTeamSettings, sessionRef, NoData());
                // Success means only that both events were sent without throwing.
                done(true);
            }
            catch (Exception ex)
            {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] training not taken over: {ex.GetType().Name}: {ex.Message}");
                done(false);
            }
        });
    }

    /// <summary>
    /// The empty value carried by events that need no data.
    /// </summary>
    private static TypedValue NoData() => TypedValue.Create(NullReference.Instance);

    /// <summary>Dev: logs the session buttons grouped by the ancestors that
    /// hide them.</summary>
    public static void DevSessions()
    {
        // Buttons are grouped by the ancestors that hide them, so a log line covers many buttons
        // with the same cause.
        var buttons = SessionButtons().ToList();
        foreach (var group in buttons.GroupBy(button =>
        {
            var marks = new List<string>();
            for (var e = button.hierarchy.parent; e != null; e = e.hierarchy.parent)
            {
                var style = e.resolvedStyle;
                // An ancestor with no width counts as collapsed, as does one that is transparent,
                // hidden, not displayed or not visible.
                var collapsed = e.worldBound.width <= 0;
                if (style.opacity < 1 || style.visibility == UnityEngine.UIElements.Visibility.Hidden
                    || style.display == UnityEngine.UIElements.DisplayStyle.None || !e.visible || collapsed)
                    marks.Add($"{e.name}[op {style.opacity} vis {style.visibility} disp {style.display} visible {e.visible}]");
            }
            // Marks run from the nearest ancestor outward. An empty key means no ancestor hides
            // the group.
            return string.Join(" < ", marks);
        }))
        {
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] dev sessions: {group.Count()} buttons, first at {group.First().worldBound}, hidden by: {group.Key}");
        }
    }

    /// <summary>
    /// Dev: begins an edit of one date's session on the team's calendar and
    /// cancels it after the given seconds.
    /// </summary>
    public static void DevUnlock(TeamFacts team, DateOnly date, int session, float seconds)
    {
        GameRead.Calendar(team, value =>
        {
            var target = value?.IsNull == false ? value.Get()?.TryCast<InteropReference>() : null;
            if (target == null) { TrainingAssistantPlugin.Logger.LogInfo("[Training] dev unlock: no target"); return; }
            var interop = Interop();
            // Slot 0 is used for both events; nothing checks for an opened card or a busy writer.
            interop.SendEvent(BeginEdit, target, SelectData(date, 0, session));
            interop.SendEvent(SelectSession, target, SelectData(date, 0, session));
            // The bridge captured before the wait is the one that later sends the cancel.
            GameData.After(seconds, () =>
            {
                interop.SendEvent(CancelWeek, target, NoData());
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev unlock of {team.Name} sent, {seconds} s between");
            });
        });
    }

    /// <summary>Dev: sends one week to the team's calendar and logs the outcome.</summary>
    public static void DevSend(TeamFacts team, DateOnly week, int[][] days, DateOnly today)
    {
        GameRead.Calendar(team, value =>
        {
            var target = value?.IsNull == false ? value.Get()?.TryCast<InteropReference>() : null;
            // Sends without checking Busy or the card and without any schedule. The result is
            // false when there is no calendar or the week has no slots.
            var sent = target != null && SendWeek(target, week, days, today);
            TrainingAssistantPlugin.Logger.LogInfo(
                $"[Training] dev sent to {team.Name}, week {week}: {sent}, card opened in this load: {target != null && CardWasOpened(target)}, in charge: {team.HumanControlled}");
        });
    }

    /// <summary>Dev: gets the team's calendar ready and logs the outcome.</summary>
    public static void DevGetReady(TeamFacts team)
    {
        GetReady(team, ready => TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev ready {team.Name}: {ready}"), viaMenu: false);
    }

    /// <summary>Dev: commits the team settings on their own.</summary>
    public static void CommitResponsibility()
    {
        // No team is passed to the read; only the session reference is used.
        GameRead.TrainingResponsibility(null, (_, session) =>
        {
            var sessionRef = session?.IsNull == false ? session.Get()?.TryCast<InteropReference>() : null;
            if (sessionRef != null) Interop().SendEvent(CommitTeamSettings, sessionRef, NoData());
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev commit alone: {sessionRef != null}");
        });
    }

    /// <summary>The game's own event bridge; the calendar commits through it.</summary>
    private static FM.GamePlugin.GameInteropSubsystem Interop() =>
        GameSubsystems.Get<FM.GamePlugin.GameInteropSubsystem>();

    /// <summary>
    /// The game's date value for a date.
    /// </summary>
    private static FM.GamePlugin.GameDate DateForTheGame(DateOnly date)
    {
        // The bits of the uint from SeasonRules.GameValueOf are read as a GameDate in place, with
        // no conversion.
        var v = (uint)SeasonRules.GameValueOf(date);
        return Unsafe.As<uint, FM.GamePlugin.GameDate>(ref v);
    }

    /// <summary>Dev: the game's date value for a week, as the interface holds it.</summary>
    public static TypedValue DevDate(DateOnly date) => TypedValue.Create(DateForTheGame(date));

    /// <summary>
    /// Dev: one step of the named-schedule probe: "read" dumps the custom
    /// schedule, "delete" deletes the schedule with the given id.
    /// </summary>
    public static void DevScheduleStep(TeamFacts team, string step, string id)
    {
        // Any step other than "read" or "delete" does nothing.
        switch (step)
        {
            case "read":
                GameRead.DumpCustomSchedule(team);
                break;
            case "delete":
                GameRead.Calendar(team, value =>
                {
                    var target = value?.IsNull == false ? value.Get()?.TryCast<InteropReference>() : null;
                    if (target == null) return;
                    var record = new SI.Core.Record();
                    // int.Parse throws a FormatException on an id that is not a whole number. It
                    // does so inside the calendar callback, after the read has returned.
                    record[ScheduleIdField] = TypedValue.Create(int.Parse(id));
                    Interop().SendEvent(DeleteCustomSchedule, target, TypedValue.Create(record));
                });
                break;
        }
    }

    /// <summary>
    /// The record for ApplySchedule: the listed schedule value, the week's date, and the control
    /// read with the list.
    /// </summary>
    private static TypedValue ScheduleData(TypedValue schedule, DateOnly week, TypedValue control)
    {
        var record = new SI.Core.Record();
        record[ScheduleDataField] = schedule;
        record[DateField] = TypedValue.Create(DateForTheGame(week));
        record[ScheduleControlField] = control;
        return TypedValue.Create(record);
    }

    /// <summary>
    /// One slot's record: the date, the slot index and the session type. BeginEdit and
    /// SelectSession both take it.
    /// </summary>
    private static TypedValue SelectData(DateOnly date, int slot, int session)
    {
        var record = new SI.Core.Record();
        record[DateField] = TypedValue.Create(DateForTheGame(date));
        record[SessionIndexField] = TypedValue.Create(slot);
        record[SessionTypeField] = TypedValue.Create(session);
        return TypedValue.Create(record);
    }

    /// <summary>
    /// Only the session type is sent to confirm a selected slot.
    /// </summary>
    private static TypedValue ConfirmData(int session)
    {
        var record = new SI.Core.Record();
        record[SessionTypeField] = TypedValue.Create(session);
        return TypedValue.Create(record);
    }

    private static WriteResult SaveFile(TeamFacts team, DateOnly week, int[][] days)
    {
        try
        {
            // The folder is created when missing. Any failure from here on returns Failed and sets
            // LastError.
            var folder = SchedulesFolder();
            Directory.CreateDirectory(folder);
            // The name is made of the week in year-month-day form with invariant digits and the
            // team's unique id, so the same week and team overwrite the same file.
            var name = $"TA {week.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} {team.UniqueId}";
            // The days go through ForTheFile before ScheduleFile.Build packs them with the name
            // and the localized description.
            File.WriteAllBytes(Path.Combine(folder, name + ".fmf"),
                ScheduleFile.Build(name, Texts.Of("ScheduleDescription"), "Training Assistant", ForTheFile(days)));
            LastFileName = name;
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] schedule {name} saved in {folder}");
            // The player has to import the file, so the result says so rather than Written.
            return WriteResult.NeedsImport;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] schedule not saved: {ex.GetType().Name}: {ex.Message}");
            return WriteResult.Failed;
        }
    }

    /// <summary>
    /// The days as written to a file: the session 402 is written as 300.
    /// </summary>
    public static int[][] ForTheFile(int[][] days) =>
        days.Select(day => day.Select(id => id == 402 ? 300 : id).ToArray()).ToArray();

    /// <summary>The Schedules folder the game reads its own schedules from.</summary>
    public static string SchedulesFolder()
    {
        // The game's own resource paths are the anchor: the Schedules folder
        // sits beside the "graphics" folder found up one of them.
        try
        {
            // Finds the game's resources subsystem and reads its private path list by reflection.
            // If either is missing, the path list stays null and the fallback below is used.
            var resources = UnityEngine.Object.FindAnyObjectByType(
                Il2CppInterop.Runtime.Il2CppType.Of<SI.Core.ResourcesSubsystem>())?.TryCast<SI.Core.ResourcesSubsystem>();
            var paths = resources == null ? null : registeredPaths?.GetValue(resources);
            if (paths != null)
            {
                // Count and Item are read by reflection, so no concrete type of the collection is
                // needed here.
                var count = (int)paths.GetType().GetProperty("Count")!.GetValue(paths)!;
                var item = paths.GetType().GetProperty("Item")!;
                for (int i = 0; i < count; i++)
                {
                    var registered = item.GetValue(paths, new object[] { i });
                    // Entries without a string Path are skipped.
                    if (registered?.GetType().GetProperty("Path")?.GetValue(registered) is not string path) continue;
                    var directory = new DirectoryInfo(Path.GetFullPath(path.Trim()));
                    // Walks up from each registered path to the first folder named "graphics", in
                    // any letter case. The Schedules folder is taken beside it, and the first path
                    // that yields one wins.
                    while (directory != null)
                    {
                        if (string.Equals(directory.Name, "graphics", StringComparison.OrdinalIgnoreCase)
                            && directory.Parent != null)
                        {
                            return Path.Combine(directory.Parent.FullName, "Schedules");
                        }
                        directory = directory.Parent;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] the game's folders: {ex.GetType().Name}: {ex.Message}");
        }
        // The fallback lies under the user's Documents folder, in a folder named for the running
        // product.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Sports Interactive", UnityEngine.Application.productName, "Schedules");
    }

    /// <summary>How long the card stays shown before it is closed.</summary>
    public static float CardSeconds = 0.5f;
    /// <summary>
    /// CardPatience is the number of seconds OpenCard waits for the card to show before giving up.
    /// CardFrames is the least number of frames the card stays shown, alongside CardSeconds.
    /// </summary>
    private const float CardPatience = 6f;
    private const int CardFrames = 10;
    /// <summary>
    /// Names of the card's buttons. CardCancelButton looks for "confirm" first and then searches near it
    /// for "cancel".
    /// </summary>
    private const string CardCancelName = "cancel";
    private const string CardConfirmName = "confirm";

    /// <summary>
    /// The calendars whose card has been opened, by game session and team.
    /// </summary>
    private static readonly HashSet<(long Session, long Team)> cardsOpened = new();

    /// <summary>
    /// Null when the property is absent, in which case SchedulesFolder always falls back to the
    /// Documents path.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? registeredPaths =
        typeof(SI.Core.ResourcesSubsystem).GetProperty("m_localPaths");
}
