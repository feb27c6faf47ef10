/*
 * Builds the summary card for the first team's coming training week from the sessions read off the
 * screen, the team's stored data and its fixtures, then passes it to done. done receives null when
 * there is no team, the window is open, the team has no data or today is unset. current holds the
 * team's data only while the card is built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

static partial class PlanWindow
{
    private enum Page { Plan, Week, Individual, Mentoring, Calendar = Plan }
    private enum SquadFilter { All, Role, Focus, Intensity }
    private enum TrainingSetting { RoleIn, RoleOut, Focus, Intensity }

    // The card's facts for the weeks on screen; the middle argument, 0 at every caller, is not read.
    static void ReadWeek(IReadOnlyList<string>? screenTexts, int _, Action<CardFacts?> done) =>
        new CardRead { screenTexts = screenTexts, done = done }.BuildCard();

    private sealed partial class CardRead
    {
        internal void BuildCard()
        {
            // Prefers the team flagged as first team and falls back to the first team in the list.
            TeamFacts first = teams.FirstOrDefault(t => t.FirstTeam) ?? teams.FirstOrDefault();
            if (first == null || IsOpen || !data.TryGetValue(first.UniqueId, out TeamData teamData) || today == default)
            {
                done(null);
                return;
            }
            current = teamData;
            List<string> names = ScreenWeek.SessionNames(screenTexts, Texts.SlotLabels());
            var ready = TeamIsReady(first);
            // Each Monday on screen is paired with the week of sessions at the same index. Weeks
            // that fail to parse, or that end before today, are dropped: with today a Wednesday
            // the 10th, a week from Monday the 1st ends on the 7th and is left out.
            var headed = ScreenWeek.MondaysOnScreen(ScreenWeek.DayLabels(screenTexts, Texts.SlotLabels()), today)
            .Select((monday, index) => (Monday: monday, SessionByDay: ScreenWeek.Days(names, index, Texts.SessionByName)))
                .Where(w => w.SessionByDay != null && w.Monday.AddDays(6) >= today)
                .Select(w => (w.Monday, SessionByDay: DaysBehindMessage(teamData, w.Monday, w.SessionByDay)))
                .ToList();
            foreach (var w in headed)
            {
                // Every parsed week is remembered per team and Monday, replacing an earlier entry
                // with the same key.
                knownWeeks[(first.UniqueId, Key(w.Monday))] = w.SessionByDay;
            }
            // A ready team takes the first week whose remaining days differ from DaysOf. Otherwise
            // the first week on screen is used. With none on screen, the Monday after this week is
            // used and it has no sessions.
            var known = ready ? headed.FirstOrDefault(w => !WeekSlots.SameToCome(w.Monday, w.SessionByDay, DaysOf(w.Monday), today)) : default;
            if (known.SessionByDay == null)
            {
                known = headed.FirstOrDefault();
            }
            var week = known.SessionByDay != null ? known.Monday : SeasonRules.MondayOf(today).AddDays(7);
            var sessionByDay = known.SessionByDay;
            var labels = ready ? DaysOf(week) : null;
            // Matches are keyed by their day offset, 0 to 6, from the Monday. When two fall on one
            // day, only the first is kept.
            var playing = teamData.Matches.Where(m => m.Date >= week && m.Date < week.AddDays(7))
                .GroupBy(m => m.Date.DayNumber - week.DayNumber).ToDictionary(g => g.Key, g => g.First());
            var card = new CardFacts(week, ready, first.HumanControlled, labels, sessionByDay,
                ready && sessionByDay != null &&
                !WeekSlots.SameToCome(week, sessionByDay, labels, today),
                playing);
            current = null;
            done(card);
        }

        internal void LoadThenBuild()
        {
            Load(BuildCard);
        }
    }
}
