/*
 * Builds the mentoring parts of the plan window and the checks that tell whether each managed
 * team's plan is complete. The mentoring notes and footer are drawn from a MentoringScene and from
 * shared flags: mentorGenerated, mentorProposal and mentorCreating. CreateGroups first moves the
 * youth mentees of groups that cannot be made yet, then has MentorCreate write the groups that
 * can, save the waiting ones and show the result. CheckArrivals rereads the squad in the
 * background and fills mentorArrived, and ArrivedBanner and CreateArrived turn that list into
 * groups. The readiness predicates chain together: a team is marked only when it is ready, and
 * ready only when both its objective and its calendar are done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>
    /// Pins a card to the lower left, holding either a plain count for today or, once a proposal
    /// exists, the players leaving and moving up.
    /// </summary>
    private static VisualElement MentorNotes(MentoringScene scene, int todayCount)
    {
        var card = Ui.Column();
        card.style.position = Position.Absolute;
        card.style.left = 26; card.style.bottom = 14;
        // Until a proposal is shown, the card holds only today's count, with a singular text when
        // the count is 1.
        if (!mentorProposal)
        {
            card.Add(Ui.Text(todayCount == 1 ? Texts.Of("MentorNotesNowOne") : Texts.Of("MentorNotesNow", todayCount), 12f, Ui.Hex("#8b8e93")));
            return card;
        }

        // A null MoveUp list counts as empty, so the sum below is safe and a card with nothing to
        // list is returned empty.
        var moves = scene.MoveUp ?? Array.Empty<SceneNote>();
        if (scene.Left.Count + moves.Count == 0) return card;
        var box = Ui.Row();
        box.style.alignItems = Align.FlexStart;
        Ui.Pad(box, 9, 14, 9, 14);
        Ui.Round(box, 6);
        Ui.Border(box, Ui.Hex("#2a2d31"));
        box.style.backgroundColor = Ui.Faded(Ui.Hex("#0d0f11"), 0.85f);
        if (scene.Left.Count > 0)
            box.Add(NoteColumn(Texts.Of("MentorNotesLeftTitle"), Ui.Hex("#c9ccd1"), scene.Left, 1));
        // The thin separator is added only when both columns are present.
        if (scene.Left.Count > 0 && moves.Count > 0)
        {
            var sep = Ui.Box(1, null, Ui.Hex("#2a2d31"));
            sep.style.alignSelf = Align.Stretch;
            box.Add(Ui.Margin(sep, 0, 16, 0, 16));
        }
        if (moves.Count > 0)
            box.Add(NoteColumn(Texts.Of("MentorNotesMoveUpTitle"), Ui.Hex("#f5c46a"), moves, 3));
        card.Add(box);
        return card;
    }

    /// <summary>
    /// Names in cells of a fixed width, up to three lines of them; when there are
    /// more, the last cell tells how many are left out.
    /// </summary>
    private static VisualElement NoteColumn(string title, Color accent, IReadOnlyList<SceneNote> rows, int perRow = 1)
    {
        var column = Ui.Column();
        column.Add(Ui.Margin(Ui.Text(title, 11.5f, accent, bold: true), 0, 0, 3, 0));
        var grid = Ui.Row();
        if (perRow > 1)
        {
            grid.style.flexWrap = Wrap.Wrap;
            // A fixed width of perRow cells makes the wrap start a new line after every perRow
            // names.
            grid.style.width = perRow * NoteCell;
        }
        else
        {
            grid.style.flexDirection = FlexDirection.Column;
            grid.style.alignItems = Align.FlexStart;
        }
        // With perRow 3 and 10 rows, 10 > 9, so 8 names are shown and a ninth cell says 2 more.
        // With perRow 1 and 4 rows, 2 names are shown and the "more" line says 2, so there are
        // never more than three lines.
        var shown = rows.Count > perRow * NoteRows ? perRow * NoteRows - 1 : rows.Count;
        for (var i = 0; i < shown; i++)
        {
            var cell = Ui.Row();
            if (perRow > 1) cell.style.width = NoteCell;
            cell.Add(Ui.Margin(Ui.Text(rows[i].Player.Name, 12f, Ui.Hex("#e6e8eb"), bold: true), 0, 8, 0, 0));
            cell.Add(Ui.Text(rows[i].Line, 12f, Ui.Hex("#8b8e93")));
            grid.Add(Ui.Margin(cell, 2, 0, 0, 0));
        }
        if (shown < rows.Count)
            grid.Add(Ui.Margin(Ui.Text(Texts.Of("MentorNotesMore", rows.Count - shown), 12f, Ui.Hex("#8b8e93")), 2, 0, 0, 0));
        column.Add(grid);
        return column;
    }

    /// <summary>
    /// A group counts as ready only when none of its mentees is a youth player; groups that hold
    /// youths wait for them to move up.
    /// </summary>
    private static bool GroupReady(SceneGroup group) => group.Mentees.All(m => !m.Player.Youth);

    /// <summary>
    /// The footer has three states: before generation it offers Generate, which sets both flags and
    /// redraws; with a proposal and groups it offers Create; otherwise it only says nothing
    /// changes.
    /// </summary>
    private static VisualElement MentorFoot(MentoringScene scene)
    {
        var foot = FootBar();
        if (!mentorGenerated)
        {
            foot.Add(Ui.Grow(Ui.Text(Texts.Of("MentorNothingChanges"), 12.5f, Ui.Mute), 1));
            foot.Add(Ui.GoldButton(Texts.Of("MentorGenerate"), () => { mentorGenerated = true; mentorProposal = true; Redraw(); }));
        }
        else if (mentorProposal && scene.Groups.Count > 0)
        {
            var ready = scene.Groups.Count(GroupReady);
            var moving = scene.MoveUp?.Count ?? 0;
            // Counts the groups of the first team in mentorInput, or zero when no input has been
            // read yet.
            var todayGroups = mentorInput?.Teams.FirstOrDefault()?.Groups.Count ?? 0;
            var notes = new List<string>();
            if (todayGroups > 0) notes.Add(todayGroups == 1 ? Texts.Of("MentorNotesRemovedOne") : Texts.Of("MentorNotesRemoved", todayGroups));
            if (moving > 0) notes.Add(moving == 1 ? Texts.Of("MentorCreateMovingNoteOne") : Texts.Of("MentorCreateMovingNote", moving));
            if (notes.Count == 0) notes.Add(Texts.Of("MentorCreateNote"));
            foot.Add(Ui.Grow(Ui.Text(mentorCreating ? Texts.Of("MentorCreating") : string.Join(" ", notes), 12.5f, Ui.Mute), 1));
            // With no ready group the button only moves players, and its text is chosen by the
            // moving count instead.
            var label = ready switch
            {
                0 => moving == 1 ? Texts.Of("MentorMoveOnlyOne") : Texts.Of("MentorMoveOnly", moving),
                1 => Texts.Of("MentorCreateOne"),
                _ => Texts.Of("MentorCreate", ready),
            };
            // The button is enabled only while nothing is being created and there is at least one
            // group to make or one player to move.
            foot.Add(Ui.GreenButton(label, CreateGroups, !mentorCreating && ready + moving > 0, true));
        }
        else foot.Add(Ui.Grow(Ui.Text(Texts.Of("MentorNothingChanges"), 12.5f, Ui.Mute), 1));
        return foot;
    }

    private static void CreateGroups()
    {
        // The stage is captured once, so the callbacks below write to this team even if
        // mentorStage changes while the move is running.
        var stage = mentorStage;
        if (mentorCreating || stage?.Team == null || !mentorProposal) return;
        var waiting = stage.Scene.Groups.Where(g => !GroupReady(g)).ToList();
        var run = new MentorCreate { stage = stage, waiting = waiting };
        // Only ready groups are written, the mentor first, each player paired with his person and
        // the stage's reference; youths of waiting groups are only moved, by their number.
        var wanted = run.wanted = stage.Scene.Groups.Where(GroupReady).Select(run.GroupWanted).ToList();
        var moving = waiting.SelectMany(g => g.Mentees).Where(m => m.Player.Youth)
            .Select(run.ReferenceNumber).ToList();
        // All of it or nothing: a half-made plan is worse than none.
        if (wanted.Count + moving.Count == 0 || wanted.Any(w => w.Players.Any(p => p.Reference == null))
            || moving.Contains(0))
        {
            TrainingAssistantPlugin.Logger.LogWarning("[Training] mentoring: nothing to create, or a player without his reference");
            return;
        }
        // The flag is set before the redraw so that the buttons, which read mentorCreating, come
        // back disabled until the callbacks clear it.
        mentorCreating = true;
        Redraw();

        // The youngs move first, alone.
        SquadMover.MoveAll(moving, moved =>
        {
            // Each early exit clears mentorCreating, otherwise the Create buttons would stay
            // disabled.
            if (mentorInput == null) { mentorCreating = false; if (IsOpen) Redraw(); return; }
            if (page != Page.Mentoring) { mentorCreating = false; return; }   // no plan asked behind this page
            // The flag is cleared when the writer reports back, whatever the result; the waiting
            // groups are saved and the result is shown.
            run.Send(moved);
        });
    }

    /// <summary>Re-reads the club's own team to find which players of the waiting groups have arrived.</summary>
    private static void CheckArrivals()
    {
        var waiting = plan?.MentoringWaiting;
        // With no waiting groups, any list of arrivals left from before is cleared.
        if (waiting is not { Count: > 0 }) { mentorArrived.Clear(); return; }
        // Reads are keyed by club, manager and day, so a repeat call on the same day is skipped;
        // when today is default, every call reads again.
        var owner = (clubOwner, managerOwner, today);
        if (checkingArrivals || (today != default && owner == arrivalsChecked)) return;
        checkingArrivals = true;
        GameRead.MentoringCandidates(input =>
        {
            // The in-flight flag is reset before any return below, so a later call can read again.
            checkingArrivals = false;
            // The dialog can close or the club be left while the read is away: a late read must not step on another club's state.
            if (clubOwner != owner.clubOwner || managerOwner != owner.managerOwner || today != owner.today) return;
            arrivalsChecked = owner;
            var team = input.Teams.FirstOrDefault(t => t.Team.FirstTeam);
            if (team == null) return;
            // A person listed more than once keeps the youth flag of his first entry.
            var youth = input.Candidates
                .GroupBy(c => c.Person).ToDictionary(g => g.Key, g => g.First().Youth);
            // Player ids are gathered from every group of the first team, giving the set of
            // players now in a group.
            var inGroups = new HashSet<long>(team.Groups.SelectMany(g => g.PlayerIds));
            var (ready, kept) = MentoringView.Arrivals(waiting, youth, inGroups, today);
            // The plan is saved only when Arrivals dropped some waiting groups.
            if (kept.Count != waiting.Count) { plan!.MentoringWaiting = kept; PlanStore.Save(plan!); }
            mentorArrived.Clear();
            mentorArrived.AddRange(ready);
            // References are gathered across all teams, so CreateArrived can find any arrived
            // player by his person.
            mentorArrivedReferences = input.Teams.SelectMany(t => t.Players).GroupBy(p => p.Person)
                .ToDictionary(g => g.Key, g => g.First().Reference);
            mentorArrivedTeam = team.Team;
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] mentoring: {waiting.Count} groups waited, {ready.Count} ready, {kept.Count} kept");
            // The alert count is refreshed after every completed read, even when the page is not
            // open.
            EntryPoints.SetAlerts(AlertCount());
            if (IsOpen && page == Page.Mentoring) Redraw();
        }, teams, false);
    }

    /// <summary>The group pages' note about the groups now in the building.</summary>
    private static VisualElement ArrivedBanner()
    {
        // Players and Names are paired by position, and only those listed in Arriving are named.
        var names = mentorArrived.SelectMany(w => w.Players.Zip(w.Names, (person, name) => (person, name))
            .Where(p => w.Arriving.Contains(p.person)).Select(p => p.name)).ToList();
        // With four names this shows the first two and a count of 2 more; with two or fewer, all
        // of them are joined.
        var people = names.Count <= 2 ? string.Join(", ", names) : Texts.Of("MentorArrivedMore", string.Join(", ", names.Take(2)), names.Count - 2);
        var groups = mentorArrived.Count;
        var bar = Ui.Row(null, 46);
        Ui.Pad(bar, 0, 8, 0, 14);
        bar.style.marginLeft = bar.style.marginRight = 14;
        bar.style.marginTop = 9;
        Ui.Round(bar, 6);
        bar.style.backgroundColor = Ui.Faded(MentorTeal, 0.1f);
        Ui.Border(bar, Ui.Faded(MentorTeal, 0.55f));
        var dot = Ui.Box(8, 8, MentorTeal); Ui.Round(dot, 4);
        bar.Add(Ui.Margin(dot, 0, 10, 0, 0));
        // The lede says who is waiting, then how many groups can be made.
        bar.Add(Ui.Grow(Ui.Text((names.Count == 1 ? Texts.Of("MentorArrivedOne", people) : Texts.Of("MentorArrived", people))
            + " " + (groups == 1 ? Texts.Of("MentorArrivedGroupOne") : Texts.Of("MentorArrivedGroups", groups)), 13f, Ui.White), 1));
        bar.Add(Ui.Margin(Ui.GreyButton(Texts.Of("MentorArrivedSee"), () => OpenPage(Page.Mentoring), !mentorCreating, 32, 13), 0, 8, 0, 0));
        bar.Add(Ui.GreenButton(mentorCreating ? Texts.Of("MentorCreating") : groups == 1 ? Texts.Of("MentorArrivedCreateOne") : Texts.Of("MentorArrivedCreate", groups), CreateArrived, !mentorCreating, false));
        return bar;
    }

    private static void CreateArrived()
    {
        if (mentorCreating || mentorArrived.Count == 0 || mentorArrivedTeam == null) return;
        // The list is copied so that the positions in made line up with these groups even if
        // mentorArrived changes before the callback.
        var groups = mentorArrived.ToList();
        var wanted = groups.Select(w => new MentoringGroupWanted(w.Name,
            w.Players.Select(p => (person: p, reference: mentorArrivedReferences!.TryGetValue(p, out var r) ? r : null)).ToList())).ToList();
        if (wanted.Any(w => w.Players.Any(p => p.Reference == null))) { TrainingAssistantPlugin.Logger.LogWarning("[Training] mentoring: an arrived player without his reference"); return; }
        mentorCreating = true;
        Redraw();
        MentoringWriter.Add(mentorArrivedTeam, wanted, (made, reason) =>
        {
            mentorCreating = false;
            // made is read by position, so groups, wanted and made must keep the same order.
            var done = groups.Where((_, i) => made[i]).ToList();
            // Only the groups that were made leave the plan's waiting list and mentorArrived; the
            // others stay to be tried again.
            plan.MentoringWaiting.RemoveAll(done.Contains);
            PlanStore.Save(plan);
            mentorArrived.RemoveAll(done.Contains);
            mentorInput = null;   // the group lists changed: reread before the next proposal
            EntryPoints.SetAlerts(AlertCount());
            if (!IsOpen) return;   // the dialog was left meanwhile
            Redraw();
            var dialog = NewDialog(640);
            var madeCount = done.Count;
            // If 2 of 3 groups were made, the title takes 2 and 3; if only one was made, the
            // singular text takes the total alone.
            dialog.Add(Ui.Margin(Ui.Text(
                madeCount == made.Count ? Texts.Of("MentorCreatedTitle")
                : madeCount == 1 ? Texts.Of("MentorCreatedSomeOne", made.Count) : Texts.Of("MentorCreatedSome", madeCount, made.Count),
                20f, Ui.White, bold: true), 0, 0, 14, 0));
            for (var i = 0; i < wanted.Count; i++)
                dialog.Add(ResultLine(wanted[i].Name, Texts.Of(made[i] ? "MentorCreatedOk" : "MentorCreatedMissing"), made[i]));
            if (madeCount > 0)
                dialog.Add(Ui.Margin(Ui.Paragraph(Texts.Of("MentorCreatedNote"), 13f, Ui.Dim), 8, 0, 0, 0));
            var actions = Ui.Row();
            actions.style.justifyContent = Justify.FlexEnd;
            actions.style.marginTop = 16;
            actions.Add(Ui.GreyButton(Texts.Of("Ok"), DismissDialog, true, 32, 13));
            dialog.Add(actions);
        });
    }

    private static bool ManyTeams => teams!.Count > 1;

    /// <summary>
    /// Any harvest level other than None counts as done, as does a chosen calendar or at least one
    /// type or approved entry.
    /// </summary>
    private static bool CalendarDone(TeamPlan plan) => Harvest != HarvestLevel.None || plan.CalendarChosen || plan.Types.Count > 0 || plan.Approved.Count > 0;

    /// <summary>A club without an edited plan is judged on its saved one.</summary>
    private static TeamPlan PlanOf(TeamFacts team) => data.TryGetValue(team.UniqueId, out var entry) ? entry.Plan : plan.Team(team.UniqueId);

    /// <summary>
    /// Teams other than the first team need no objective.
    /// </summary>
    private static bool ObjectiveDone(TeamFacts team) => !team.FirstTeam || Harvest != HarvestLevel.None || PlanOf(team).UseSuggestion || PlanOf(team).Objective != null;

    private static bool TeamIsReady(TeamFacts team) => ObjectiveDone(team) && CalendarDone(PlanOf(team));

    /// <summary>
    /// What an unready team lacks: both checks failing gives "MissingBoth"; only the objective
    /// missing gives "MissingObjective"; any other unready case falls to "MissingCalendar".
    /// </summary>
    private static string MissingStep(TeamFacts team) =>
        !ObjectiveDone(team) && !CalendarDone(PlanOf(team)) ? "MissingBoth"
        : !ObjectiveDone(team) ? "MissingObjective"
        : "MissingCalendar";

    private static bool TeamIsMarked(TeamFacts team) => TeamIsReady(team) && PlanOf(team).Marked;

    /// <summary>
    /// The season weeks run from today to the date of the last listed match, or to a null end when
    /// no match is listed.
    /// </summary>
    private static IReadOnlyList<DateOnly> WeeksOf(TeamData team) => SeasonRules.Weeks(today, team.Matches.Count > 0 ? team.Matches[^1].Date : null);

    /// <summary>Runs a read with one club as the plan under work, and leaves with the other.</summary>
    private static T WithTeam<T>(TeamData team, Func<T> read)
    {
        // The finally restores the previous team even if read throws, so nested calls unwind in
        // order.
        var previous = current;
        current = team;
        try { return read(); }
        finally { current = previous; }
    }

    /// <summary>The name and the objective-tile for each team, with the count of done teams.</summary>
    private static VisualElement TeamsBlock()
    {
        var done = teams!.Count(TeamIsMarked);
        // The state is "later" while no team is ready, "now" once one is ready but none is marked,
        // and "done" once at least one is marked.
        var state = teams!.Any(TeamIsReady) ? done == 0 ? "now" : "done" : "later";
        // The step is numbered 2 for a youth plan and 3 otherwise.
        var step = Step(IsYouth ? 2 : 3, state, Texts.Of("Teams"), Texts.Of("TeamsNote"));
        for (var i = 0; i < teams!.Count; i++)
            step.Add(Ui.Margin(TeamLine(teams![i]), i > 0 ? 4 : 0, 0, 0, 0));
        return Shining(step, state);
    }
}
