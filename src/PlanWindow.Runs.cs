/*
 * Drives the window's multi-step work as chains of callbacks, where each step starts the next only
 * from the previous step's callback. Each nested class holds the state of one run: writing
 * individual lines team by team and reading squads back, creating mentoring groups and reporting
 * them, readying calendars and writing several teams' weeks, and loading or refreshing teams. All
 * of them read and change the window's shared static state (plan, today, data, current, teams),
 * and most stop quietly once IsOpen turns false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Core;

namespace TrainingAssistant;

static partial class PlanWindow
{
    // Applies each team's individual lines in turn, then reads the squads back
    // once the game has had time to answer.
    private sealed partial class IndividualRun
    {
        /// <summary>
        /// Recurses through the writer's callback, so each team's lines are written only after the
        /// previous team's write has answered; the callback's result is ignored.
        /// </summary>
        internal void ApplyFrom(int index)
        {
            // Past the last team, or at once when byTeam is empty, waits AnswerSeconds before
            // reading back so the game can take the writes in.
            if (index >= byTeam.Count)
            {
                GameData.After(AnswerSeconds, ReadAll);
                return;
            }
            var wanted = byTeam[index].Select(WantedOf).ToList();
            IndividualWriter.Apply(byTeam[index].Key.Team, wanted, _ => ApplyFrom(index + 1));
        }

        // A line without a Place is sent with position 0.
        internal IndividualWriter.Wanted WantedOf(PlayerLine l) => new(l.Facts.Reference, asked[l.Facts.Person].FocusWanted,
            asked[l.Facts.Person].RoleIn, l.Place?.Position ?? 0, asked[l.Facts.Person].RoleOut, asked[l.Facts.Person].Intensity);

        internal void ReadAll()
        {
            ReadFrom(0);
        }
    }

    private sealed class SquadReadBack
    {
        public int index;
        public IndividualRun run;

        internal void Read(SquadFacts squad)
        {
            // A null squad still gets an empty line list and the chain still moves on, so one
            // failed read never stalls the later teams.
            run.written[index].Lines = squad == null ? new List<PlayerLine>() : LinesOf(squad, run.written[index]);
            // Only players whose Person was in asked count as answered.
            if (squad != null)
                run.answered.AddRange(squad.Players.Where(p => run.asked.ContainsKey(p.Person)));
            run.ReadFrom(index + 1);
        }
    }

    private sealed class MentorList
    {
        public ScrollView scroll;
        public MentorStage stage;

        internal void Add(VisualElement e)
        {
            scroll.Add(e);
        }

        internal void AddCandidate(MentoringCandidate c)
        {
            var row = Ui.Row();
            row.Add(Ui.Text(c.Name, 13.5f, Ui.White, true));
            row.Add(Ui.Margin(Ui.Text($"{c.Age} · {c.Position}", 11.5f, Ui.Mute, false), 0f, 0f, 0f, 5f));
            Add(row);
            Add(Ui.Text(c.Label + " · " + c.HierarchyWord, 12.5f, Ui.Plain, false));
        }

        internal void ClearFocus()
        {
            MentorFocus(stage, -1);
        }
    }

    private sealed class MentorCreate
    {
        public MentorStage stage;
        public List<MentoringGroupWanted> wanted;
        public List<SceneGroup> waiting;

        internal MentoringGroupWanted GroupWanted(SceneGroup g)
        {
            return new MentoringGroupWanted(g.Name,
                new[] { g.Mentor }.Concat(g.Mentees.Select(m => m.Player)).Select(ReferenceOf).ToList());
        }

        /// <summary>
        /// The mentor and mentees keep their Person even without a stored reference; the reference
        /// is then null.
        /// </summary>
        internal (long, TypedValue) ReferenceOf(MentoringCandidate c)
        {
            return (c.Person, stage.References.TryGetValue(c.Person, out var reference) ? reference : null);
        }

        internal long ReferenceNumber(ScenePlayer m)
        {
            // A player with no stored reference gives 0.
            return stage.References.TryGetValue(m.Player.Person, out var reference) ? GameRead.NumberOf(reference) : 0L;
        }

        internal void Send(bool moved)
        {
            // With nothing to create, the writer is skipped and Finish gets an empty made list, so
            // the title depends only on moved.
            if (wanted.Count == 0)
            {
                Finish(Array.Empty<bool>(), moved);
                return;
            }
            MentoringWriter.Replace(stage.Team, wanted, (made, _) => Finish(made, moved));
        }

        internal void Finish(IReadOnlyList<bool> made, bool moved)
        {
            mentorCreating = false;
            // When the move worked, each waiting group is saved with the mentor first, then the
            // mentees, and only youth mentees as Arriving; Sent stays null when today is still the
            // default date, as after an unread date at load. When the move failed, the waiting
            // list is emptied.
            plan.MentoringWaiting = moved
                ? waiting.Select(g =>
                {
                    var players = new[] { g.Mentor }.Concat(g.Mentees.Select(m => m.Player)).ToList();
                    return new MentoringWaiting
                    {
                        Name = g.Name,
                        Players = players.Select(p => p.Person).ToList(),
                        Names = players.Select(p => p.Name).ToList(),
                        Arriving = g.Mentees.Where(m => m.Player.Youth).Select(m => m.Player.Person).ToList(),
                        Sent = today == default(DateOnly) ? null : today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    };
                }).ToList()
                : new List<MentoringWaiting>();
            // Saving and clearing happen before the IsOpen check, so the plan is kept even when
            // the window was closed meanwhile.
            PlanStore.Save(plan);
            mentorArrived.Clear();
            if (!IsOpen) return;
            mentorInput = null;
            mentorProposal = mentorGenerated = false;
            Redraw();

            var dialog = NewDialog(640f);
            var count = made.Count(m => m);
            // made [true,false,false] gives count 1 and "MentorCreatedSomeOne" with 3; made
            // [false,false] gives count 0, which is neither 2 nor 1, so "MentorCreatedSome" with 0
            // and 2.
            var title = made.Count == 0 ? Texts.Of(moved ? "MentorMovedTitle" : "MentorMoveFailedTitle")
                : count == made.Count ? Texts.Of("MentorCreatedTitle")
                : count == 1 ? Texts.Of("MentorCreatedSomeOne", made.Count)
                : Texts.Of("MentorCreatedSome", count, made.Count);
            dialog.Add(Ui.Margin(Ui.Text(title, 20f, Ui.White, true), 0f, 0f, 14f, 0f));
            // made is read by the same index as wanted, so it must hold at least wanted.Count
            // entries.
            for (var i = 0; i < wanted.Count; i++)
                dialog.Add(ResultLine(wanted[i].Name, Texts.Of(made[i] ? "MentorCreatedOk" : "MentorCreatedMissing"), made[i]));
            // Waiting groups are always drawn as not made; after a move they list the youth
            // mentees still to arrive.
            foreach (var group in waiting)
            {
                dialog.Add(ResultLine(group.Name, moved
                    ? Texts.Of("MentorCreatedWaiting", string.Join(", ", group.Mentees.Where(m => m.Player.Youth).Select(m => m.Player.Name)))
                    : Texts.Of("MentorCreatedNotMoved"), false));
            }
            if (count > 0)
                dialog.Add(Ui.Margin(Ui.Paragraph(Texts.Of("MentorCreatedNote"), 13f, Ui.Dim), 8f, 0f, 0f, 0f));
            if (waiting.Count > 0)
                dialog.Add(Ui.Margin(Ui.Paragraph(Texts.Of(moved ? "MentorCreatedMovedNote" : "MentorMoveFailed"), 13f, Ui.Dim), 8f, 0f, 0f, 0f));
            var buttons = Ui.Row();
            buttons.style.justifyContent = Justify.FlexEnd;
            buttons.style.marginTop = 16f;
            buttons.Add(Ui.GreyButton(Texts.Of("Ok"), DismissDialog, true, 32f, 13f));
            dialog.Add(buttons);
        }
    }

    // Gets each chosen team with weeks due ready in turn, then writes the ready ones together.
    static void ApplyTeams(List<TeamData> chosen)
    {
        var withWeeks = chosen.Where(team => WeeksDue(team).Count > 0).ToList();
        new ReadyRun { order = withWeeks, ready = new(), left = new(), shown = current, withWeeks = withWeeks }.Next();
    }

    // Gets each team's calendar ready in turn, then writes the ready ones together.
    private sealed class ReadyRun
    {
        public int index;
        public List<TeamData> order;
        public List<TeamData> ready;
        public List<TeamData> left;
        public TeamData shown;
        public List<TeamData> withWeeks;

        internal void Next()
        {
            // Readies one team per step; each answer sorts the team into ready or left before the
            // next is tried, and a closed window ends the chain.
            if (index < order.Count)
            {
                var team = order[index++];
                WeekWriter.GetReady(team.Team, ok =>
                {
                    if (!IsOpen) return;
                    (ok ? ready : left).Add(team);
                    Next();
                }, false);
                return;
            }
            // With no team ready, the shown team is redrawn and reported with 0 weeks written.
            if (ready.Count == 0)
            {
                current = shown;
                weeks = WeeksOf(shown);
                ShowResult(WeeksDue(shown), 0, WriteResult.NoCalendarOnScreen);
                return;
            }
            // The shown team leads when it is ready; otherwise the first team in withWeeks that is
            // ready leads, and every other ready team is written alongside it.
            var lead = ready.Contains(shown) ? shown : withWeeks.First(ready.Contains);
            WriteTogether(lead, ready.Where(team => team != lead).ToList(), left);
        }
    }

    // The lead's weeks go on the season board under every team's name; the others start once its
    // first week is under way, and the last write to end sums them all up.
    static void WriteTogether(TeamData lead, List<TeamData> others, List<TeamData> left, bool leadShown = false)
    {
        // The last team got ready holds the screen: the lead's calendar comes back first, so that
        // GameRefused reads the lead's weeks back after the write.
        if (!leadShown && !CalendarScreen.Shows(lead.Team, teams))
        {
            TeamScreens.GoTo(lead.Team, _ => { if (IsOpen) WriteTogether(lead, others, left, true); });
            return;
        }
        current = lead;
        weeks = WeeksOf(lead);
        var due = WeeksDue(lead);
        var run = new OthersRun { pending = others.Count + 1, applied = new(), shown = lead, left = left, others = others,
            perWeek = Math.Clamp(SeasonSeconds / due.Count, MinSecondsPerWeek, MaxSecondsPerWeek), shownDue = due };
        Marked(weekToApply.HasValue ? due.Select(w => w.Item1).ToList() : weeks);
        ApplySeason(due, run.perWeek, run.ShownWritten, run.Next,
            string.Join(", ", new[] { lead }.Concat(others).Select(team => TeamName(team.Team))));
    }

    // Writes the other teams' weeks alongside the shown team's.
    private sealed class OthersRun
    {
        public int pending;
        public List<(TeamData, int, DateOnly, DateOnly)> applied;
        public TeamData shown;
        public List<TeamData> left;
        public int next;
        public List<TeamData> others;
        public float perWeek;
        public List<(DateOnly, int[][])> shownDue;

        internal void Done()
        {
            // pending counts outstanding teams; the last one finishes the run. OrderBy on a bool
            // sorts false first, so the shown team's entry (where a.Item1 != shown is false) comes
            // first.
            if (--pending == 0 && IsOpen)
                FinishTeams(applied.OrderBy(a => a.Item1 != shown).ToList(), left);
        }

        internal void Next()
        {
            if (next >= others.Count) return;
            var team = others[next++];
            var due = WeeksDue(team);
            // With a single week chosen, only the due weeks are marked; otherwise every week the
            // team has.
            IReadOnlyList<DateOnly> approved = weekToApply.HasValue
                ? due.Select(w => w.Item1).ToList()
                : WeeksOf(team);
            // WithTeam passes back the function's result, so the lambda returns 0 only to have
            // one.
            WithTeam(team, () =>
            {
                Marked(approved);
                return 0;
            });
            // The next team starts either once this team's first week is in (progress index 0) or
            // when this write ends, whichever comes first; sending keeps it from starting twice,
            // so writes overlap by one team.
            var sending = false;
            WeekWriter.ApplyAll(team.Team, due, today, WithTeam(team, () => ScheduleNames(due)),
                (written, result) =>
                {
                    if (!sending) Next();
                    if (written > 0)
                    {
                        WithTeam(team, () =>
                        {
                            Written(due, written);
                            return 0;
                        });
                        // Records the first due week and the last written one: with 3 written,
                        // due[0] and due[2].
                        applied.Add((team, written, due[0].Item1, due[written - 1].Item1));
                    }
                    // A partial or failed write still counts as done, and any weeks that did go in
                    // stay in applied.
                    if (result != WriteResult.Ok)
                    {
                        TrainingAssistantPlugin.Logger.LogWarning(
                            $"[Training] {team.Team.Name}, alongside the window's team: {result}, {written} of {due.Count} weeks in");
                        left.Add(team);
                    }
                    Done();
                },
                perWeek,
                i =>
                {
                    if (i == 0 && !sending)
                    {
                        sending = true;
                        Next();
                    }
                },
                true);
        }

        internal void ShownWritten(int written)
        {
            applied.Add((shown, written, shownDue[0].Item1, shownDue[written - 1].Item1));
            Done();
        }
    }

    // Loads the plan, the date and every team, then runs then; a load already going takes then along.
    static void Load(Action then)
    {
        whenLoaded.Add(then);
        if (loading) return;
        loading = true;
        GameRead.Owner(new LoadRun { started = Stopwatch.GetTimestamp() }.Owner);
    }

    // Loads the plan, the date and every team when the window opens.
    private sealed class LoadRun
    {
        public long started;

        internal void Owner(long club, long manager)
        {
            // A different club or manager drops the kept weeks and messages before the new plan
            // loads.
            if (club != clubOwner || manager != managerOwner)
            {
                knownWeeks.Clear();
                lastMessage.Clear();
            }
            clubOwner = club;
            managerOwner = manager;
            plan = PlanStore.Load(club, manager);
            // Continues to Dated and then TeamsRead, so the plan is loaded before any team is
            // read.
            GameRead.Today(Dated);
        }

        internal void Dated(DateOnly? date)
        {
            // An unread date leaves today at the default DateOnly.
            today = date.GetValueOrDefault();
            GameRead.ReadTeams(TeamsRead);
        }

        internal void TeamsRead(IReadOnlyList<TeamFacts> list)
        {
            teams = list;
            data.Clear();
            var index = 0;

            // Reads teams one after another through each ReadTeam callback; an empty list finishes
            // at once.
            void ReadNext()
            {
                if (index >= list.Count)
                {
                    loading = false;
                    readAt = Time.unscaledTime;
                    MarkYouthTeams(list);
                    // Timestamp ticks turn into ms as ticks*1000/Frequency: 25,000,000 ticks at
                    // 10,000,000 per second give 2500 ms.
                    TrainingAssistantPlugin.Logger.LogInfo(
                        $"[Training] read {list.Count} teams in {(Stopwatch.GetTimestamp() - started) * 1000L / Stopwatch.Frequency} ms; slowest frame {slowestFrame * 1000f:0} ms");
                    slowestFrame = 0f;
                    // The actions are copied and the list is cleared before any of them runs, so
                    // an action that queues another leaves it for the next load.
                    var waiting = whenLoaded.ToList();
                    whenLoaded.Clear();
                    foreach (var action in waiting) action();
                    CheckArrivals();
                    return;
                }
                var team = list[index++];
                ReadTeam(new TeamData { Team = team, Plan = plan.Team(team.UniqueId) }, read =>
                {
                    data[team.UniqueId] = read;
                    ReadNext();
                });
            }

            ReadNext();
        }
    }

    static void ReadAgain(TeamData shown) => GameRead.Owner(new RefreshRun { shown = shown }.Owner);

    // Reads the shown team again and redraws when the game changed under the window.
    private sealed class RefreshRun
    {
        public TeamData shown;

        internal void Owner(long club, long manager)
        {
            // A change of owner throws the cached data away and reopens the window with its
            // current arguments instead of refreshing.
            if (club != clubOwner || manager != managerOwner)
            {
                data.Clear();
                if (IsOpen) Open(openedOver, page, null, comparing, fromMessage);
                return;
            }
            GameRead.Today(Dated);
        }

        internal void Dated(DateOnly? date)
        {
            GameRead.ReadTeams(list =>
            {
                var team = list.FirstOrDefault(t => t.UniqueId == shown.Team.UniqueId);
                // Stops when the shown team is gone, the window has closed or another team is now
                // shown.
                if (team == null || !IsOpen || current != shown) return;
                // Other teams' facts are swapped in place and teams is replaced even when nothing
                // turns out to have changed.
                foreach (var other in list)
                {
                    if (other.UniqueId != team.UniqueId && data.TryGetValue(other.UniqueId, out var known))
                        known.Team = other;
                }
                teams = list;
                var fresh = new TeamData { Team = team, Plan = shown.Plan };
                var before = Stamp(shown);
                // A null date keeps the current day, so only a changed stamp can trigger a redraw.
                var day = date ?? today;
                ReadTeam(fresh, _ =>
                {
                    var changed = day != today || Stamp(fresh) != before;
                    // Nothing is committed while WeekWriter is busy, so a write in progress is
                    // never redrawn under.
                    if (!IsOpen || current != shown || !changed || WeekWriter.Busy) return;
                    today = day;
                    data[team.UniqueId] = fresh;
                    current = fresh;
                    // A human-controlled team also closes any open dialog before the redraw.
                    if (team.HumanControlled) DismissDialog();
                    TrainingAssistantPlugin.Logger.LogInfo("[Training] the game changed under the window: drawn again");
                    AfterRead(null);
                });
            });
        }
    }

    private sealed partial class CardRead
    {
        public Action<CardFacts> done;
        public IReadOnlyList<string> screenTexts;
    }
}
