/*
 * Takes the weeks a coach approved for the current team, drops those already over, and writes the
 * rest into the game's calendar through WeekWriter. One week gets an animated card; several go to
 * ApplySeason. After writing, the on-screen calendar is read back and compared with what was sent,
 * looking again for a few seconds, before the weeks are stored as written in the saved plan. If
 * the calendar still shows none of them, they are marked changed instead, and every failure ends
 * in a dialog naming its reason. All methods share PlanWindow's static state (current team, plan,
 * today, card), so deferred callbacks first check that the window is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant
{
    internal static partial class PlanWindow
    {
        const float SeasonSeconds = 8f;
        const float MinSecondsPerWeek = 0.2f;
        const float MaxSecondsPerWeek = 0.7f;
        /// <summary>
        /// Delay between one day card landing and the next in ApplyOneWeek: with 15 cards, the last
        /// one starts at 14 × 0.07 = 0.98 s.
        /// </summary>
        const float OneWeekStagger = 0.07f;
        // Share of a week's sessions that must show on the calendar for it to count as written.
        const float EnoughOnCalendar = 0.9f;

        // A picture of the calendar taken just before writing, to tell whether the write reached the screen.
        static string calendarBeforeWriting;

        // How long to give the calendar to show what was written, and how often to look.
        const float RecheckSeconds = 3f;
        /// <summary>
        /// With these values Confirm looks at about 0, 1, 2 and 3 seconds, and only the last look
        /// sends the weeks again, or, once they were sent again, ends as refused.
        /// </summary>
        const float RecheckEvery = 1f;

        const float MaxWindowWidth = 1690f;
        const float MaxWindowHeight = 840f;
        const float RightColumn = 470f;
        const float RoomForCurve = 820f;
        const string WindowName = "training-assistant-window";

        static VisualElement backdrop;
        static VisualElement card;
        static VisualElement floating;
        static VisualElement modal;
        static VisualElement openedOver;
        static SeasonPlan plan;
        static DateOnly today;

        static long clubOwner;
        static long managerOwner;

        /// <summary>
        /// The team whose plan is shown; Approve's callback compares against it by reference to
        /// drop a result meant for a team no longer shown.
        /// </summary>
        static TeamData current;
        static int selected;
        static Page page;
        static bool comparing;
        static bool entering;

        static long reopenTeam;
        static DateOnly lastDayChecked;
        static string notice;
        static bool loading;
        static bool goingToMonth;
        static bool calendarOnScreen;
        static DateOnly bandWeek;
        static float slowestFrame;
        static bool fromMessage;
        static bool warmed;

        const float QuietBeforeReadAhead = 1.5f;
        static bool aheadWaiting;
        const float ReadAgainAfter = 300f;
        static float readAt;

        const float DragStartsAfter = 6f;
        static DragSlot pressed;
        static DragSlot dropOn;
        static Vector2 pressedAt;
        static Vector2 grabbedAt;
        static VisualElement dragGhost;
        static VisualElement dropRing;
        static float pressedOpacity;
        static bool dragJustEnded;

        const float PlayerRowHeight = 50f;
        const float PlayerColumnWidth = 300f;
        const float SettingGap = 8f;
        const float SquadScrollBar = 8f;
        static SquadFilter squadFilter;
        static VisualElement squadSpeech;
        static VisualElement squadHead;
        static VisualElement squadFootHolder;
        static VisualElement focusPopup;
        static ScrollView squadList;
        static bool squadsReading;
        static bool squadApplying;

        const float AnswerSeconds = 0.4f;
        const float SceneW = 1690f;
        const float SceneH = 738f;
        static MentoringInput mentorInput;
        static bool mentorReading;
        static bool mentorProposal;
        static bool mentorGenerated;
        // The sub-20 choice is the plan's, so it is kept with the season.
        static bool mentorSub20 { get => plan?.MentoringIncludeSub20 == true; set { plan.MentoringIncludeSub20 = value; PlanStore.Save(plan); } }
        static MentorStage mentorStage;
        static Texture2D glowTexture;
        const float HelixStart = 0.52f;
        const int NoteRows = 3;
        const float NoteCell = 190f;
        static bool mentorCreating;
        static IReadOnlyDictionary<long, TypedValue> mentorArrivedReferences;
        static TeamFacts mentorArrivedTeam;
        static bool checkingArrivals;
        static (long, long, DateOnly) arrivalsChecked;
        const string LockIcon = "ui-concepts-padlock-closed_small";

        static System.DateOnly? weekToApply;

        /// <summary>
        /// Sends the chosen weeks through WeekWriter once it is ready, after charge and date
        /// checks; every outcome ends in ApplyOneWeek, ApplySeason or ShowResult.
        /// </summary>
        static void Approve(IReadOnlyList<DateOnly> chosen)
        {
            // A second approval while a write is still going is ignored, not queued.
            if (WeekWriter.Busy) return;

            if (!current.Team.HumanControlled)
            {
                ShowChargeWarning();
                return;
            }

            // A week is due while its last day is after today: with today on the 10th, a week
            // starting the 1st ends the 7th and is dropped, while one starting the 8th ends the
            // 14th and is kept.
            var due = chosen.Where(week => week.AddDays(6) > today).OrderBy(week => week)
                            .Select(week => (week, days: DaysOf(week))).ToList();

            if (due.Count == 0)
            {
                ShowResult(due, 0, WriteResult.NotEditable);
                return;
            }

            // Kept so the callback can tell whether the coach switched team while WeekWriter was
            // getting ready.
            var team = current;

            WeekWriter.GetReady(current.Team, ready =>
            {
                if (!IsOpen || !ReferenceEquals(current, team)) return;

                if (!ready) { ShowResult(due, 0, WriteResult.NoCalendarOnScreen); return; }

                // Runs before anything is written and on every chosen week, including ones already
                // over.
                Marked(chosen);
                if (due.Count == 1) { ApplyOneWeek(due[0].week, due[0].days); return; }

                ApplySeason(due);
            });
        }

        /// <summary>
        /// A null picture makes GameRefused skip the quick before-and-after test and go straight to
        /// reading the weeks.
        /// </summary>
        static void PictureBeforeWriting()
            => calendarBeforeWriting = !WeekWriter.Rehearsal && CalendarScreen.Shows(current.Team, teams) ? CalendarScreen.Picture() : null;

        /// Whether the calendar on screen shows that none of the sent weeks went in.
        static bool GameRefused(List<(DateOnly week, int[][] days)> due)
        {
            // When nothing can be read back, the write is taken as accepted.
            if (WeekWriter.Rehearsal || !CalendarScreen.Shows(current.Team, teams)) return false;

            // Any change on screen since the picture is taken as the write having landed, without
            // reading the weeks.
            if (calendarBeforeWriting != null && CalendarScreen.Picture() is { } now && now != calendarBeforeWriting)
                return false;

            // Reads the grid twice, starting at the week of the month's 1st and one week later,
            // and keeps the reading whose best-matching sent week scores highest. For example, a
            // best share of 0.2 against 0.95 picks the later one. The sort is stable, so a tie
            // keeps offset 0, and a reading with no matching weeks scores 0.
            var bestReading = new[] { 0, 1 }
                            .Select(ahead => (first: ahead, weeks: Compared(due, CalendarScreen.ReadWeeks(ahead))))
                            .OrderByDescending(reading => reading.weeks.Select(w => w.sharing.GetValueOrDefault()).DefaultIfEmpty().Max())
                            .First();

            if (bestReading.first > 0)
                TrainingAssistantPlugin.Logger.LogInfo("[Training] the calendar's grid starts a week after the week of the month's 1st");

            foreach (var (first, days, sharing) in bestReading.weeks)
            {
                // Whatever the calendar shows is stored for each read week, whether or not the
                // write went in.
                gameWeeks[Key(first)] = days;
                if (sharing is { } share)
                    TrainingAssistantPlugin.Logger.LogInfo($"[Training] week of {Key(first)} on the calendar: {share:P0} of what was sent");
            }

            // Weeks whose share could not be worked out are left out of the decision.
            return ScreenWeek.NoneWentIn(bestReading.weeks.Where(w => w.sharing.HasValue)
                                                    .Select(w => w.sharing!.Value).ToList(), EnoughOnCalendar);
        }

        /// Each sent week the screen has days for, its days there, and the share
        /// of its sessions that are on the calendar.
        static List<(DateOnly week, string[][] days, float? sharing)> Compared(
            List<(DateOnly week, int[][] days)> due, Dictionary<DateOnly, string[][]> seen)
            => due.Where(w => seen.ContainsKey(w.week))
                  .Select(w => (w.week, seen[w.week],
                                sharing: ScreenWeek.ShareOnCalendar(w.week, w.days, seen[w.week], today, Texts.SessionByNameSure)))
                  .ToList();

        /// <summary>
        /// Checks at once, then every RecheckEvery seconds. done gets Written as soon as
        /// GameRefused says no; once RecheckSeconds have passed the weeks are sent once more and
        /// checked again, and only then does done get Refused's result. If the window closes meanwhile, done is never called.
        /// </summary>
        static void Confirm(List<(DateOnly week, int[][] days)> due, Action<WriteResult> done, bool sentAgain = false)
            => new WriteCheck { due = due, started = Time.unscaledTime, sentAgain = sentAgain, done = done }.Look();

        /// <summary>
        /// Stores each chosen week as approved together with a key of its fixtures at this moment,
        /// plus the tactic's signature and area order, so the plan holds what the weeks were
        /// approved against. Clearing TacticCardBuilt makes the tactic card be built again.
        /// </summary>
        static void Marked(IReadOnlyList<DateOnly> chosen)
        {
            foreach (var week in chosen)
            {
                current.Plan.Approved.Add(Key(week));
                current.Plan.FixturesWhenApproved[Key(week)] = Warnings.FixtureKey(FixturesOf(week));
            }
            if (current.Tactic != null)
            {
                current.Plan.TacticSignature = Warnings.Signature(current.Tactic);
                current.Plan.TacticAreaOrder = Warnings.AreaOrder(current.Tactic);
            }
            current.TacticCardBuilt = null;
            Approved?.Invoke(current.Team, chosen);
        }

        /// The calendar did not take the sent weeks: they are marked changed so
        /// the plan does not call them done.
        static WriteResult Refused(List<(DateOnly week, int[][] days)> due)
        {
            foreach (var (week, _) in due)
                current.Plan.WeekChanged(Key(week));

            // Saved at once, so the changed marks hold even if the window is closed next.
            PlanStore.Save(plan);
            WeekWriter.ForgetCard();
            TrainingAssistantPlugin.Logger.LogWarning("[Training] the sessions went out and the calendar on screen did not change");
            return WriteResult.NotAccepted;
        }

        /// <summary>
        /// Takes the count from WeekWriter as the earliest weeks of due, which is sorted by week: a
        /// count of 2 out of 3 records the first two.
        /// </summary>
        static void Written(List<(DateOnly week, int[][] days)> due, int written)
        {
            // A rehearsal leaves the plan untouched.
            if (WeekWriter.Rehearsal) return;

            foreach (var (week, days) in due.Take(written))
            {
                current.Plan.Written.Add(Key(week));
                current.Plan.WrittenDays[Key(week)] = days;

                // The first team's copy has just been replaced, so what it held
                // is kept with the plan.
                if (current.Team.FirstTeam && lastMessage.Remove(Key(week), out var replaced))
                    current.Plan.ReplacedDays[Key(week)] = replaced;

                // Keyed by team id and week, so two teams' copies of the same week stay apart.
                knownWeeks[(current.Team.UniqueId, Key(week))] = days;
            }

            PlanStore.Save(plan);

            // Runs only when at least one week went in; its result is not waited for.
            if (written > 0 && Harvest != HarvestLevel.Off)
                IndividualWriter.HarvestIntensity(current.Team, Texts.Of("NoPitchOrGym"),
                                                  Texts.Of("DoubleIntensity"), _ => { });
        }

        static void ShowResult(List<(DateOnly week, int[][] days)> due, int written, WriteResult result)
        {
            // With the window closed, nothing is logged or shown.
            if (!IsOpen) return;

            TrainingAssistantPlugin.Logger.LogWarning(
                $"[Training] did not go in: {result}, {current.Team.Name}, {due.Count} weeks, {written} sent");

            // Leaves the team screen before the dialog opens over the window.
            TeamScreens.Back();

            string message = result switch
            {
                WriteResult.NeedsImport => Texts.Of("NeedsImport", WeekWriter.LastFileName),
                WriteResult.NotEditable => Texts.Of("NotEditable"),
                WriteResult.NotInCharge => Texts.Of("NotInCharge"),
                WriteResult.NoCalendarOnScreen => Texts.Of("NoCalendarOnScreen"),
                WriteResult.NotAccepted => Texts.Of("NotAccepted"),
                _ => Texts.Of("WriteFailed", WeekWriter.LastError),
            };

            // Ok redraws the window so it shows the plan as it now stands.
            ShowDialog(Texts.Of("NotAppliedTitle"), new[] { message },
                       (Texts.Of("Ok"), Redraw), null);
        }

        /// The card's foot while a write is going in: the words, and a bar when asked for.
        ///
        /// Returns the foot and the bar (null when this was built without one).
        static (VisualElement foot, VisualElement fill) ApplyingFoot(string words, bool withBar)
        {
            // The fill starts at 0% width; the caller animates it, and the track's hidden overflow
            // clips it to the rounded ends.
            var foot = FootBar();
            foot.Add(Ui.Text(words, 12, Ui.Dim));
            if (!withBar) return (foot, null);

            var track = Ui.Grow(Ui.Box(null, 6, Ui.Hex("#3a3a3a")));
            Ui.Round(track, 3);
            track.style.marginLeft = 14;
            track.style.overflow = Overflow.Hidden;
            var fill = Ui.Box(null, 6, Ui.Lime);
            fill.style.width = Length.Percent(0);
            track.Add(fill);
            foot.Add(track);
            return (foot, fill);
        }

        /// The card's foot once writing is confirmed.
        static VisualElement DoneFoot(string title, string detail)
        {
            // The button closes the window so the coach lands on the calendar that was just
            // written.
            var foot = FootBar();
            foot.style.overflow = Overflow.Hidden;
            Ui.Pad(foot, 10, 14, 10, 14);
            Ui.Gradient(foot, Ui.Hex("#2b5c2b"), Ui.Foot, 0f);

            var check = Ui.Row(34, 34);
            check.style.justifyContent = Justify.Center;
            check.style.backgroundColor = Ui.Lime;
            Ui.Round(check, 17);
            check.Add(Ui.Text("✓", 20, Ui.Hex("#16300f"), true));
            foot.Add(Ui.Margin(check, 0, 12, 0, 0));

            var words = Ui.Grow(Ui.Column());
            words.Add(Ui.Text(title, 17, Ui.White, true));
            words.Add(Ui.Margin(Ui.Text(detail, 12.5f, Ui.Hex("#cfe8c0")), 1, 0, 0, 0));
            foot.Add(words);

            foot.Add(Ui.GreenButton(Texts.Of("SeeCalendar"), Close, true));
            // The check badge lands just after the foot appears.
            Ui.Land(check, 0.05f, 0.5f);
            return foot;
        }

        /// Writes a single week: its remaining day cards land one after another
        /// while the foot bar fills, then the calendar is checked before the
        /// week is called done.
        static void ApplyOneWeek(DateOnly week, int[][] days)
        {
            // Redraws the week from scratch so the card's children are laid out as DrawWeek builds
            // them.
            HideFloating();
            card.Clear();
            stripsShown.Clear();
            areaRows.Clear();
            DrawWeek();

            // The last child DrawWeek adds is the week's foot, which is swapped for the progress
            // foot.
            var oldFoot = GameUi.Children(card).Last();
            var (foot, fill) = ApplyingFoot(Texts.Of("ApplyingWeek", WeekView.WeekSpan(week)), true);
            card.Remove(oldFoot);
            card.Add(foot);

            // Gathers the day cards from the week grid, skipping the first column and each
            // column's first child, and keeps those on days after today. i / 3 takes three cards
            // per day: with today one day after the week's start, cards 0 to 5 are dropped and
            // card 6 onward are kept.
            var dayCards = GameUi.Children(GameUi.Children(GameUi.Children(card).ElementAt(1)).ElementAt(1)).Skip(1)
                               .SelectMany(column => GameUi.Children(column).Skip(1))
                               .Where((_, i) => week.AddDays(i / 3) > today).ToList();
            for (int i = 0; i < dayCards.Count; i++)
                Ui.Land(dayCards[i], i * OneWeekStagger, 0.42f);
            // For example, 12 cards give 12 × 0.07 + 0.5 = 1.34 s, the same time the bar takes to
            // fill.
            float total = dayCards.Count * OneWeekStagger + 0.5f;

            Ui.Animate(fill, 0, total, (e, t) => e.style.width = Length.Percent(t * 100f));

            var due = new List<(DateOnly week, int[][] days)> { (week, days) };
            PictureBeforeWriting();
            // The result is handled only after the animation's time has passed, however quickly
            // the write returns.
            WeekWriter.ApplyAll(current.Team, due, today, ScheduleNames(due), (written, result) =>
            GameData.After(total, () =>
            {
                if (!IsOpen) return;
                if (result != WriteResult.Written)
                {
                    // Even on failure, the weeks reported as sent are recorded before the dialog.
                    Written(due, written);
                    ShowResult(due, written, result);
                    return;
                }

                // Weeks are recorded as written only once the calendar confirms them; a refusal
                // has already marked them changed in Refused.
                Confirm(due, final =>
                {
                    if (final != WriteResult.Written) { ShowResult(due, written, final); return; }

                    Written(due, written);
                    TeamScreens.Back();

                    card.Remove(foot);
                    card.Add(DoneFoot(Texts.Of("AppliedWeekTitle", WeekView.DayMonth(week)),
                                      Texts.Of("AppliedWeekDetail")));
                }, sentAgain: false);
            }));
        }
    }
}
