/*
 * Builds the rows, dialogs and footers of the training plan window for the first team and youth
 * sides, and routes approvals either to the open team alone or to several teams at once. Each team
 * row reads its plan through PlanOf and its loaded weeks from data, so a row shows nothing about
 * the season until that team's data has been read and today is known. Approving for several teams
 * stores the chosen week in weekToApply, WeeksDue reads it to pick the weeks for each team, and
 * FinishTeams clears it and writes the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    /// <summary>
    /// Builds one clickable row in the team list. It shows a checkbox only when the team is ready
    /// and a lock otherwise, then the name, the detail text, a status label and a season strip
    /// along the bottom edge.
    /// </summary>
    private static VisualElement TeamLine(TeamFacts team)
    {
        var teamPlan = PlanOf(team);
        var ready = TeamIsReady(team);
        var marked = TeamIsMarked(team);
        var selected = current?.Team.UniqueId == team.UniqueId;

        var line = Ui.Row(null, 30);
        line.style.position = Position.Relative;
        line.style.overflow = Overflow.Hidden;
        Ui.Pad(line, 0f, 6f, 2f, 8f);
        line.style.backgroundColor = selected ? Ui.OptionBack : Ui.Hex("#242424");
        Ui.Border(line, selected ? Ui.Hex("#8a8d93") : Ui.Line, 1f);
        Ui.Round(line, 4f);
        Ui.OnClick(line, () => ShowTeam(team));

        // The checkbox stops the click on its own; toggling it flips the plan's mark and saves,
        // without selecting the row's team.
        line.Add(ready
            ? MarkBox(marked, () =>
            {
                teamPlan.Marked = !teamPlan.Marked;
                Saved();
            })
            : Ui.Icon(LockIcon, 16f));

        // The club badge is drawn only when clubOwner holds a positive id.
        if (clubOwner > 0L)
            line.Add(Ui.Margin(Ui.GameImage($"club_{clubOwner}", 20f), 0f, 7f, 0f, 7f));

        var text = Ui.Grow(Ui.Row(null, null), 1f);
        text.Add(Ui.Cut(Ui.Semi(TeamName(team), 13f, ready ? Ui.White : Ui.Hex("#c9ccd1"))));
        text.Add(Ui.Margin(Ui.Cut(Ui.Text(TeamDetail(team, ready), 11f, Ui.Dim, false)), 0f, 0f, 0f, 8f));
        line.Add(text);

        if (!ready)
        {
            line.Add(Ui.Semi(Texts.Of(MissingStep(team)), 11.5f, Ui.Hex("#f5a30f")));
            // The selected team already shows its plan, so it gets no Choose button.
            if (!selected)
                line.Add(Ui.Margin(Ui.TintedButton(Texts.Of("Choose"), () => ShowTeam(team), false, 24f, 11.5f), 0f, 0f, 0f, 8f));
        }
        else if (!marked)
        {
            line.Add(Ui.Semi(Texts.Of("ReadyToMark"), 11.5f, Ui.Lime));
        }
        else if (team.HumanControlled)
        {
            line.Add(Ui.Semi(Texts.Of("YourTraining"), 11.5f, Ui.Lime));
        }
        else
        {
            line.Add(Ui.Semi(Texts.Of("WithStaff"), 11.5f, Ui.Hex("#f5a30f")));
        }

        line.Add(SeasonThread(team, marked));
        return line;
    }

    private static string TeamName(TeamFacts team) =>
        team.FirstTeam ? Texts.Of("FirstTeam") : ShortTeamName(team);

    /// <summary>
    /// Returns an empty string until the team's data has been read and today is set. An unready
    /// team shows only the week count. Otherwise the count follows a harvest level (youth sides
    /// always show Light), the first team's suggestion or objective, or the youth side's first week
    /// type.
    /// </summary>
    private static string TeamDetail(TeamFacts team, bool ready)
    {
        if (!data.TryGetValue(team.UniqueId, out var teamData) || !teamData.Read || today == default)
            return "";

        var teamWeeks = WeeksOf(teamData);
        var count = Texts.Of("TeamWeeks", teamWeeks.Count);
        if (!ready)
            return count;

        if (Harvest != HarvestLevel.None)
            return HarvestName(team.FirstTeam ? Harvest : HarvestLevel.A) + " · " + count;

        if (team.FirstTeam)
            return (teamData.Plan.UseSuggestion
                ? Texts.Of("Suggestion")
                : Texts.Of(teamData.Plan.Objective.ToString())) + " · " + count;

        if (teamWeeks.Count != 0)
            return WeekView.TypeName(WithTeam(teamData, () => TypeOf(teamWeeks[0]))) + " · " + count;

        return count;
    }

    /// <summary>
    /// Draws a 16 by 16 checkbox: gold with a tick when on, an empty outlined box when off.
    /// </summary>
    private static VisualElement MarkBox(bool on, Action click)
    {
        var box = Ui.Row(16, 16);
        box.style.justifyContent = Justify.Center;
        Ui.Round(box, 3f);
        if (on)
        {
            box.style.backgroundColor = Ui.GoldStart;
            Ui.Border(box, Ui.GoldLine, 1f);
            box.Add(Ui.Text("✓", 11f, Ui.White, true));
        }
        else
        {
            box.style.backgroundColor = Ui.PanelBack;
            Ui.Border(box, Ui.GoldLight, 1.5f);
        }
        Ui.OnClick(box, click);
        return box;
    }

    /// <summary>
    /// Builds a thin strip pinned to the bottom of the row, with one equally growing segment per
    /// week coloured by its week type. It is dimmed to 30% opacity when the team is not marked, and
    /// it stays empty until the team's data has been read.
    /// </summary>
    private static VisualElement SeasonThread(TeamFacts team, bool lit)
    {
        var thread = Ui.Row(null, 3);
        thread.style.position = Position.Absolute;
        thread.style.left = 0f;
        thread.style.right = 0f;
        thread.style.bottom = 0f;
        thread.style.opacity = lit ? 1f : 0.3f;

        if (!data.TryGetValue(team.UniqueId, out var teamData) || !teamData.Read || today == default)
            return thread;

        foreach (var week in WeeksOf(teamData))
        {
            var color = WeekView.TypeColor(WithTeam(teamData, () => TypeOf(week)));
            thread.Add(Ui.Margin(Ui.Grow(Ui.Box(null, 3, color), 1f), 0f, 1f, 0f, 0f));
        }
        return thread;
    }

    private static void ShowTeam(TeamFacts team)
    {
        // Clicks are ignored while WeekWriter is writing, and clicking the team that is already
        // open does nothing.
        if (WeekWriter.Busy || current?.Team.UniqueId == team.UniqueId)
            return;
        comparing = false;
        SelectTeam(team, null);
    }

    /// <summary>
    /// Opens the week page. If the open team is not ready, it moves to the first marked team
    /// instead. If no team is marked, only page and entering change here.
    /// </summary>
    private static void BuildPlan()
    {
        page = Page.Week;
        entering = true;
        if (TeamIsReady(current.Team))
        {
            Redraw();
            return;
        }

        var marked = teams.FirstOrDefault(TeamIsMarked);
        if (marked != null)
            SelectTeam(marked, null);
    }

    /// <summary>
    /// Marks every youth side whose calendar has not been chosen yet and records it as chosen.
    /// Youth sides that already have a calendar keep their mark as it is, and the plan is saved
    /// once only if something changed.
    /// </summary>
    private static void MarkYouthTeams(IEnumerable<TeamFacts> list)
    {
        var changed = false;
        foreach (var team in list.Where(t => !t.FirstTeam))
        {
            var teamPlan = PlanOf(team);
            if (teamPlan.CalendarChosen)
                continue;
            teamPlan.CalendarChosen = true;
            teamPlan.Marked = true;
            changed = true;
        }
        if (changed)
            PlanStore.Save(plan);
    }

    private static void ApproveWeek(DateOnly week)
    {
        // WeekSlots.ApprovesTogether decides from the team kind, ManyTeams and fromMessage whether
        // a single week goes to all marked teams or only to the open one.
        if (WeekSlots.ApprovesTogether(current.Team.FirstTeam, ManyTeams, fromMessage))
        {
            ApproveTogether(week);
            return;
        }
        Approve(new[] { week });
    }

    private static void ApproveSeason()
    {
        if (current.Team.FirstTeam && ManyTeams)
        {
            // A null week means the whole season: WeeksDue then keeps every remaining week.
            ApproveTogether(null);
            return;
        }
        Approve(weeks);
    }

    /// <summary>
    /// Applies a week, or the season when week is null, to the open team and to every marked team
    /// you control. The open team must be under your control, or only a warning appears.
    /// </summary>
    private static void ApproveTogether(DateOnly? week)
    {
        if (WeekWriter.Busy)
            return;
        if (!current.Team.HumanControlled)
        {
            ShowChargeWarning();
            return;
        }

        // Set before the dialog branch, so the week survives until the dialog's apply button runs
        // ApplyTeams.
        weekToApply = week;
        // A marked team left to the staff cannot be written, so the dialog lets you take it over
        // or leave it out first.
        if (teams.Any(t => TeamIsMarked(t) && !t.HumanControlled))
        {
            ShowTeamsToApply();
            return;
        }

        var chosen = teams
            .Where(Chosen)
            .Select(t => data[t.UniqueId])
            .ToList();
        // With only the open team chosen, the plain single-team approval runs instead.
        if (chosen.Count > 1)
        {
            ApplyTeams(chosen);
            return;
        }

        if (week is { } only)
        {
            Approve(new[] { only });
            return;
        }
        Approve(weeks);
    }

    private static bool Applies(TeamFacts team) => TeamIsMarked(team) && team.HumanControlled;

    /// <summary>The teams an approval for several teams takes: the open team and every one that applies.</summary>
    private static bool Chosen(TeamFacts team) => team.UniqueId == current.Team.UniqueId || Applies(team);

    /// <summary>
    /// Lists every team with its state. The apply button counts the open team and the teams that are
    /// marked and under your control, as ApproveTogether takes them, and it is disabled when there
    /// are none.
    /// </summary>
    private static void ShowTeamsToApply()
    {
        var dialog = NewDialog(680f);
        dialog.Add(Ui.Margin(Ui.Text(Texts.Of("ApplyTitle"), 20f, Ui.White, true), 0f, 0f, 6f, 0f));
        dialog.Add(Ui.Margin(Ui.Paragraph(Texts.Of("ApplyNote"), 13.5f, Ui.Hex("#c9ccd1")), 0f, 0f, 14f, 0f));

        foreach (var team in teams)
            dialog.Add(Ui.Margin(ApplyLine(team), 0f, 0f, 6f, 0f));

        var buttons = Ui.Row(null, null);
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 10f;
        buttons.Add(Ui.GreyButton(Texts.Of("Cancel"), DismissDialog, true, 32f, 13f));

        var count = teams.Count(Chosen);
        var label = count == 1 ? Texts.Of("ApplyOne") : Texts.Of("ApplyMany", count);
        buttons.Add(Ui.Margin(Ui.GreenButton(label, () =>
        {
            // The teams are collected again at click time, so marks changed inside the dialog
            // count.
            var chosen = teams.Where(Chosen).Select(t => data[t.UniqueId]).ToList();
            DismissDialog();
            ApplyTeams(chosen);
        }, count > 0, true), 0f, 0f, 0f, 10f));
        dialog.Add(buttons);
    }

    /// <summary>
    /// Builds one dialog row. A lock shows for unready teams, a checkbox for teams you control, and
    /// an empty 16 by 16 box for staff teams so their names line up.
    /// </summary>
    private static VisualElement ApplyLine(TeamFacts team)
    {
        var teamPlan = PlanOf(team);
        var ready = TeamIsReady(team);

        var line = Ui.Row(null, null);
        Ui.Pad(line, 9f, 12f, 9f, 12f);
        line.style.backgroundColor = Ui.PanelBack;
        Ui.Border(line, Ui.Line, 1f);
        Ui.Round(line, 5f);

        if (!ready)
        {
            line.Add(Ui.Icon(LockIcon, 16f));
        }
        else if (team.HumanControlled)
        {
            line.Add(MarkBox(teamPlan.Marked, () =>
            {
                teamPlan.Marked = !teamPlan.Marked;
                PlanStore.Save(plan);
                // Rebuilding the dialog refreshes the button's count and label after the toggle.
                ShowTeamsToApply();
            }));
        }
        else
        {
            line.Add(Ui.Box(16, 16, null));
        }

        var text = Ui.Grow(Ui.Column(null, null), 1f);
        text.style.marginLeft = 11f;
        text.Add(Ui.Cut(Ui.Semi(TeamName(team), 14f, ready ? Ui.White : Ui.Hex("#c9ccd1"))));
        text.Add(Ui.Cut(Ui.Text(TeamDetail(team, ready), 12f, Ui.Dim, false)));
        line.Add(text);

        if (!ready)
        {
            line.Add(Ui.Semi(Texts.Of(MissingStep(team)), 12.5f, Ui.Hex("#f5a30f")));
            line.Add(Ui.Margin(Ui.TintedButton(Texts.Of("Choose"), () =>
            {
                DismissDialog();
                // Returns to the plan page so the chosen team's calendar can be set there.
                page = Page.Plan;
                ShowTeam(team);
            }, false, 28f, 11.5f), 0f, 0f, 0f, 12f));
        }
        else if (team.HumanControlled)
        {
            line.Add(Ui.Semi(Texts.Of("YourTraining"), 12.5f, Ui.Lime));
        }
        else
        {
            line.Add(Ui.Semi(Texts.Of("WithStaff"), 12.5f, Ui.Hex("#f5a30f")));
            if (team.CanTakeOver)
            {
                line.Add(Ui.Margin(Ui.TintedButton(Texts.Of("TakeOverShort"), () =>
                {
                    // The team is marked, and the plan saved, only when the take-over succeeded.
                    // After AnswerSeconds the team list is read again, and each stored TeamData
                    // gets its fresh TeamFacts, so the row sees the new HumanControlled state.
                    WeekWriter.TakeControl(team, done =>
                    {
                        if (!done)
                            return;
                        teamPlan.Marked = true;
                        PlanStore.Save(plan);
                        GameData.After(AnswerSeconds, () =>
                        {
                            GameRead.ReadTeams(list =>
                            {
                                teams = list;
                                foreach (var fresh in list)
                                {
                                    if (data.TryGetValue(fresh.UniqueId, out var teamData))
                                        teamData.Team = fresh;
                                }
                                // The window may have been closed during the wait, so the dialog
                                // is redrawn only while it is open.
                                if (IsOpen)
                                    ShowTeamsToApply();
                            });
                        });
                    });
                }, false, 28f, 11.5f), 0f, 0f, 0f, 12f));
            }
        }
        return line;
    }

    /// <summary>
    /// Returns the team's weeks whose last day is still after today, limited to weekToApply when
    /// one is set, oldest first, each with its days from DaysOf. For example, a week that began
    /// three days ago is kept, and one that began seven days ago is dropped.
    /// </summary>
    private static List<(DateOnly, int[][])> WeeksDue(TeamData team) =>
        WithTeam(team, () => WeeksOf(team)
            .Where(week => week.AddDays(6) > today && (!weekToApply.HasValue || week == weekToApply))
            .OrderBy(week => week)
            .Select(week => (week, DaysOf(week)))
            .ToList());

    /// <summary>
    /// Removes the card's last child and adds a summary footer in its place. Partial results name
    /// the teams left out, and a single team gets a week or date-range message. Several teams get a
    /// per-team summary plus a dialog.
    /// </summary>
    private static void FinishTeams(List<(TeamData Team, int Count, DateOnly First, DateOnly Last)> applied, List<TeamData> left)
    {
        TeamScreens.Back();
        weekToApply = null;
        // When nothing was applied, the card keeps its current footer.
        if (applied.Count == 0)
            return;

        card.Remove(GameUi.Children(card).Last());

        if (left.Count > 0)
        {
            var done = string.Join(" · ", applied.Select(a =>
                TeamName(a.Team.Team) + ": " + (a.Count == 1 ? Texts.Of("TeamWeekOne") : Texts.Of("TeamWeeks", a.Count))));
            card.Add(DoneFoot(done, Texts.Of("TeamsLeftOut", string.Join(", ", left.Select(t => TeamName(t.Team))))));
            return;
        }

        if (applied.Count == 1)
        {
            // Count 1 shows that week's day and month; a larger count shows how many weeks were
            // applied, from the first to the last date.
            var (_, count, first, last) = applied[0];
            card.Add(count == 1
                ? DoneFoot(Texts.Of("AppliedWeekTitle", WeekView.DayMonth(first)), Texts.Of("AppliedWeekDetail"))
                : DoneFoot(Texts.Of("AppliedSeasonTitle", count),
                    Texts.Of("AppliedSeasonDetail", WeekView.DayMonth(first), WeekView.DayMonth(last))));
            return;
        }

        var summary = string.Join(" · ", applied.Select(a =>
            TeamName(a.Team.Team) + ": " + (a.Count == 1 ? Texts.Of("TeamWeekOne") : Texts.Of("TeamWeeks", a.Count))));
        card.Add(DoneFoot(Texts.Of("AppliedTeamsTitle", applied.Count), Texts.Of("AppliedTeamsDetail", summary)));
        // The left list is always empty on this path, because partial results returned earlier.
        AppliedDialog(applied, left);
    }

    /// <summary>
    /// Shows one result line per applied team and one per team left out. "Ok" closes only the
    /// dialog, and "SeeCalendar" calls Close.
    /// </summary>
    private static void AppliedDialog(List<(TeamData Team, int Count, DateOnly First, DateOnly Last)> applied, List<TeamData> left)
    {
        var dialog = NewDialog(560f);
        dialog.Add(Ui.Margin(Ui.Text(Texts.Of("AppliedDialogTitle"), 20f, Ui.White, true), 0f, 0f, 14f, 0f));

        foreach (var result in applied)
            dialog.Add(ResultLine(TeamName(result.Team.Team),
                result.Count == 1 ? Texts.Of("TeamWeekOne") : Texts.Of("TeamWeeks", result.Count), true));

        foreach (var team in left)
            dialog.Add(ResultLine(TeamName(team.Team), Texts.Of("AppliedDialogLeft"), false));

        dialog.Add(Ui.Margin(Ui.Paragraph(Texts.Of("AppliedDialogNote"), 13f, Ui.Dim), 8f, 0f, 0f, 0f));

        var buttons = Ui.Row(null, null);
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 16f;
        buttons.Add(Ui.GreyButton(Texts.Of("Ok"), DismissDialog, true, 32f, 13f));
        buttons.Add(Ui.Margin(Ui.GreenButton(Texts.Of("SeeCalendar"), Close, true, true), 0f, 0f, 0f, 10f));
        dialog.Add(buttons);
    }

    /// <summary>
    /// Builds a result row with a round badge (a lime tick for success, an amber "!" otherwise) and
    /// the team name taking the spare width. The result text wraps, is capped at 60% of the row and
    /// is right-aligned.
    /// </summary>
    private static VisualElement ResultLine(string what, string how, bool went)
    {
        var line = Ui.Row(null, null);
        Ui.Pad(line, 9f, 12f, 9f, 12f);
        line.style.marginBottom = 6f;
        line.style.backgroundColor = Ui.PanelBack;
        Ui.Round(line, 5f);

        var badge = Ui.Row(22, 22);
        badge.style.justifyContent = Justify.Center;
        badge.style.backgroundColor = went ? Ui.Lime : Ui.Hex("#f5a30f");
        Ui.Round(badge, 11f);
        badge.Add(Ui.Text(went ? "✓" : "!", 13f, Ui.Hex("#16300f"), true));
        line.Add(Ui.Margin(badge, 0f, 12f, 0f, 0f));

        line.Add(Ui.Grow(Ui.Semi(what, 14f, Ui.White), 1f));

        var result = Ui.Text(how, 13f, went ? Ui.Hex("#cfe8c0") : Ui.Hex("#f5c46a"), false);
        result.style.whiteSpace = WhiteSpace.Normal;
        result.style.flexShrink = 1f;
        result.style.maxWidth = Length.Percent(60f);
        result.style.unityTextAlign = TextAnchor.MiddleRight;
        line.Add(Ui.Margin(result, 0f, 0f, 0f, 10f));
        return line;
    }
}
