/*
 * Holds the state that the plan window's delayed and chained game callbacks share. After weeks are
 * written, one object polls the calendar for up to three seconds, resends the weeks once, then
 * reports the result. Others test matches against a week, draw the rest gap between matches, label
 * days and describe changed sessions. One reads squads one team at a time, another draws the squad
 * filter and marks settings, and the last checks which players took the individual training they
 * were asked to take.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant
{
    internal static partial class PlanWindow
    {
        /// <summary>
        /// State for one write check: due is what the calendar should show, started is the unscaled
        /// time the wait began, and done receives the final result.
        /// </summary>
        private sealed class WriteCheck
        {
            public List<(DateOnly Date, int[][] Hand)> due;
            public float started;
            public bool sentAgain;
            public Action<WriteResult> done;

            public void Look()
            {
                // If the window has closed, the chain stops here and done is never called.
                if (!IsOpen)
                {
                    return;
                }

                if (!GameRefused(due))
                {
                    // Logs only when the calendar was slow or needed a resend, so a prompt write
                    // stays quiet.
                    if (Time.unscaledTime - started >= 1f || sentAgain)
                    {
                        TrainingAssistantPlugin.Logger.LogInfo(
                            $"[Training] the calendar caught up {Time.unscaledTime - started:0.0} s later"
                            + $"{(sentAgain ? ", after sending again" : "")}");
                    }

                    done(WriteResult.Written);
                    return;
                }

                // Still missing, so it checks again each second, e.g. started 10.0 and now 12.4
                // gives 2.4 < 3, so the next check comes at about 13.4.
                if (Time.unscaledTime - started < RecheckSeconds)
                {
                    GameData.After(RecheckEvery, Look);
                    return;
                }

                // A failure after the resend is final, so the weeks are sent at most once more.
                if (sentAgain)
                {
                    done(Refused(due));
                    return;
                }

                TrainingAssistantPlugin.Logger.LogWarning(
                    "[Training] after 3 s the calendar shows none of it: the card again, and the weeks once more");
                // The card is dropped and prepared afresh before resending; if preparing fails,
                // the weeks are reported as refused.
                WeekWriter.ForgetCard();
                WeekWriter.GetReady(current.Team, ready =>
                {
                    if (!IsOpen)
                    {
                        return;
                    }

                    if (!ready)
                    {
                        done(Refused(due));
                        return;
                    }

                    PictureBeforeWriting();
                    WeekWriter.ApplyAll(current.Team, due, today, ScheduleNames(due),
                        (a, result) =>
                        {
                            // A failed resend is reported at once; a written one is checked again
                            // after a second.
                            if (result != WriteResult.Written)
                            {
                                done(result);
                                return;
                            }

                            GameData.After(1f, () => Confirm(due, done, true));
                        }, 0f, null, true);
                }, true);
            }
        }

        /// <summary>
        /// week is the first day of the week, and band is the row that gap labels are added to.
        /// </summary>
        private sealed class MatchGaps
        {
            public DateOnly week;
            public UnityEngine.UIElements.VisualElement band;

            public bool InWeek(GameMatch m)
            {
                // Inclusive seven-day range: a week starting on the 3rd covers matches dated the
                // 3rd through the 9th.
                return m.Date >= week && m.Date <= week.AddDays(6);
            }

            public void AddGap(DateOnly from, DateOnly to)
            {
                // Whole days between two matches, e.g. the 3rd and the 6th give 3.
                var gap = to.DayNumber - from.DayNumber;
                // Gaps longer than a week get no label at all.
                if (gap > 7)
                {
                    return;
                }

                // Two days or fewer show as bad, exactly three as orange, and four to seven as
                // lime.
                var color = gap <= 2 ? Ui.Bad : gap == 3 ? Ui.Hex("#f5a30f") : Ui.Lime;
                var column = Ui.Column(62f);
                column.style.alignItems = Align.Center;
                column.style.justifyContent = Justify.Center;
                column.Add(Ui.Semi(gap == 1 ? Texts.Of("OneDayGap") : Texts.Of("DaysGap", gap), 12f, color));
                var mark = Ui.Box(44f, 2f, color);
                Ui.Round(mark, 1f);
                column.Add(Ui.Margin(mark, 3f, 0f, 0f, 0f));
                band.Add(column);
            }

            public bool BeforeWeek(GameMatch m)
            {
                // Matches before the week's first day.
                return m.Date < week;
            }

            public bool AfterWeek(GameMatch m)
            {
                // Matches after the week's seventh day.
                return m.Date > week.AddDays(6);
            }
        }

        /// <summary>
        /// hand is indexed by day, then by slot.
        /// </summary>
        private sealed class ChangeMarks
        {
            public List<SessionChange> changes;
            public int[][] hand;

            private string FirstChange(int d, int s, Func<SessionChange, string> say)
            {
                // Formats only the first change on that day and slot, and returns null when none
                // matches.
                foreach (var c in changes)
                {
                    if (c.Day == d && c.Slot == s)
                    {
                        return say(c);
                    }
                }

                return null;
            }

            public string LabelFor(int d, int s)
            {
                return FirstChange(d, s, c => Texts.Of("CardBecomes", Texts.Session(c.To)));
            }

            public string LabelWas(int d, int s)
            {
                return FirstChange(d, s, c => Texts.Of("ChangeWas", Texts.Session(c.From)));
            }

            public bool SetByHand(int d, int s)
            {
                // A negative entry counts as no session set by hand.
                return hand[d][s] >= 0;
            }
        }

        private sealed class WeekDays
        {
            public DateOnly week;

            public string DayLabel(int d)
            {
                // For a week starting on the 3rd, d = 2 gives the day name of the 5th followed by
                // 5.
                return WeekView.DayName(week.AddDays(d)) + " " + week.AddDays(d).Day;
            }
        }

        private sealed class DayMatch
        {
            public int d;
            public WeekDays days;

            public bool IsOn(GameMatch m)
            {
                // Matches only the single day that lies d days after the shared week start.
                return m.Date == days.week.AddDays(d);
            }
        }

        private sealed class SquadReadRun
        {
            public List<TeamData> squads;
            public long started;

            /// <summary>
            /// Each team is read from the game's callback before moving on to index + 1, so teams
            /// are read one after another.
            /// </summary>
            public void ReadFrom(int index)
            {
                if (index >= squads.Count)
                {
                    squadsReading = false;
                    TrainingAssistantPlugin.Logger.LogInfo(
                        $"[Training] {squads.Sum(s => s.Lines.Count)} players of {squads.Count} teams read in "
                        + $"{(Stopwatch.GetTimestamp() - started) * 1000 / Stopwatch.Frequency} ms; slowest frame "
                        + $"{slowestFrame * 1000f:0} ms");
                    // Reset so that the next reading measures its own slowest frame.
                    slowestFrame = 0f;
                    if (IsOpen && page == Page.Individual)
                    {
                        Redraw();
                    }

                    return;
                }

                var team = squads[index];
                // Teams that already have lines are passed over straight away.
                if (team.Lines != null)
                {
                    ReadFrom(index + 1);
                    return;
                }

                GameRead.Squad(team.Team, squad =>
                {
                    // A null squad still gets an empty list, so the team counts as read and is
                    // skipped next time.
                    team.Lines = squad == null ? new List<PlayerLine>() : LinesOf(squad, team);
                    ReadFrom(index + 1);
                });
            }
        }

        private sealed class SpeechBar
        {
            public UnityEngine.UIElements.VisualElement segments;
            public List<PlayerLine> open;
            public bool all;

            public void AddSegment(SquadFilter filter, string text)
            {
                // The chosen segment gets a darker background and white text.
                var chosen = squadFilter == filter;
                var segment = Ui.Row();
                segment.style.alignSelf = Align.Stretch;
                segment.style.justifyContent = Justify.Center;
                Ui.Pad(segment, 0f, 10f, 0f, 10f);
                if (chosen)
                {
                    segment.style.backgroundColor = Ui.Hex("#3a3a3a");
                }

                segment.Add(Ui.Semi(text, 12f, chosen ? Ui.White : Ui.Dim));
                // A click changes the filter and refills the speech and the list.
                Ui.OnClick(segment, () =>
                {
                    squadFilter = filter;
                    FillSpeech();
                    FillList();
                });
                segments.Add(segment);
            }

            /// <summary>
            /// With all set, clears every setting mark on the open lines; otherwise it marks each
            /// setting the line changes, then redraws the tickets.
            /// </summary>
            public void SelectOrClear()
            {
                foreach (var l in open)
                {
                    foreach (var s in TrainingSettings)
                    {
                        if (all)
                        {
                            l.Marked.Remove(s);
                        }
                        else if (l.Changes(s))
                        {
                            l.Marked.Add(s);
                        }
                    }
                }

                FillAllTickets();
            }
        }

        private sealed partial class IndividualRun
        {
            /// <summary>
            /// Maps each person to the wanted focus, role in, role out and intensity; a null focus
            /// or intensity is not checked.
            /// </summary>
            public Dictionary<long, (string FocusWanted, string RoleIn, string RoleOut, string Intensity)> asked;
            public List<PlayerFacts> answered;
            public List<TeamData> written;
            public List<IGrouping<TeamData, PlayerLine>> byTeam;

            /// <summary>
            /// Runs once the written squads have been read back: it clears squadApplying, logs
            /// every player who missed part of the training and sets the notice.
            /// </summary>
            public void JudgeAnswers()
            {
                squadApplying = false;
                var taken = answered.Count(TookAll);
                foreach (var p in answered.Where(p => !TookAll(p)))
                {
                    TrainingAssistantPlugin.Logger.LogWarning(
                        $"[Training] {p.Name} did not take all of it: {p.Focus}, {p.RoleIn}, {p.RoleOut}, {p.Intensity}");
                }

                // Counts against asked, not answered: asked 5 and taken 3 gives the not-applied
                // text with 2 and 5.
                notice = taken == asked.Count
                    ? taken == 1 ? Texts.Of("AppliedPlayerOne") : Texts.Of("AppliedPlayers", taken)
                    : Texts.Of("NotAppliedPlayers", asked.Count - taken, asked.Count);
                if (IsOpen && page == Page.Individual)
                {
                    Redraw();
                }
            }

            public bool TookAll(PlayerFacts player)
            {
                // asked must hold an entry for every answered player's Person.
                var want = asked[player.Person];
                return (want.FocusWanted == null || player.Focus == want.FocusWanted)
                    && TookRole(player.RoleIn, want.RoleIn, HasRoleIn)
                    && TookRole(player.RoleOut, want.RoleOut, IndividualRules.HasRoleOut)
                    && (want.Intensity == null || player.Intensity == want.Intensity);
            }

            public bool MissedSome(PlayerFacts p)
            {
                return !TookAll(p);
            }

            /// <summary>
            /// Reads the written teams one at a time through SquadReadBack; past the last team, the answers
            /// are judged.
            /// </summary>
            public void ReadFrom(int index)
            {
                var reading = new SquadReadBack { run = this, index = index };
                if (reading.index >= written.Count)
                {
                    JudgeAnswers();
                    return;
                }

                GameRead.Squad(written[reading.index].Team, reading.Read);
            }
        }
    }
}
