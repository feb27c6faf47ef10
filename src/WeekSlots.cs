/*
 * Compares weekly training grids (per day, an array of slot values) against a date; only days
 * strictly after today count as still to come. Changes and SameToCome diff two grids, ToWrite
 * flattens one grid into dated slots, and the other methods are boolean gates. A day holding 500
 * is skipped by Changes and ToWrite but not by SameToCome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant;

/// <summary>
/// Stateless: each method reads only its arguments and returns new values.
/// </summary>
internal static class WeekSlots
{
    // whether the proposed and in-progress plans are the same for the remaining days of the week
    public static bool SameToCome(DateOnly week, int[][] a, int[][] b, DateOnly today) =>
        Enumerable.Range(0, a.Length).All(d => week.AddDays(d) <= today || a[d].SequenceEqual(b[d]));

    // the session slots that differ, for the onscreen diff
    public static List<SessionChange> Changes(DateOnly week, int[][] game, int[][] plan, DateOnly today)
    {
        var output = new List<SessionChange>();
        for (var day = 0; day < plan.Length; day++)
        {
            var current = week.AddDays(day);

            // With week on a Monday and today that Wednesday, days 0–2 are skipped and day 3
            // onward is compared.
            if (current <= today) continue;
            if (plan[day].Contains(SessionCatalog.Match)) continue;
            // A 500 in either grid drops the whole day, not just that slot.
            if (game[day].Contains(SessionCatalog.Match)) continue;
            // Slots are counted from plan, so game needs at least as many days and slots per day
            // as plan.
            for (var slot = 0; slot < plan[day].Length; slot++)
                if (game[day][slot] != plan[day][slot])
                    output.Add(new SessionChange(day, slot, game[day][slot], plan[day][slot]));
        }
        return output;
    }

    // send plan approval to all other squads of the first team when other squads are present
    public static bool ApprovesTogether(bool firstTeam, bool manyTeams, bool fromMessage) =>
        firstTeam && manyTeams && !fromMessage;

    // whether a replaced plan exists and matches the message plan for the remaining days
    public static bool MessageBehind(DateOnly week, int[][] message, int[][] replaced, DateOnly today) =>
        replaced != null && SameToCome(week, message, replaced, today);

    // the game only loads a future week's plan
    public static bool TakesSchedule(DateOnly week, DateOnly today) =>
        week > today;

    // the slots of the remaining days of the week, to write into the save
    public static List<(DateOnly Date, int Slot, int Session)> ToWrite(DateOnly week, int[][] days, DateOnly today)
    {
        var output = new List<(DateOnly Date, int Slot, int Session)>();
        for (var day = 0; day < days.Length; day++)
        {
            var current = week.AddDays(day);
            // Same strictly-after-today cutoff as Changes.
            if (current <= today) continue;
            if (days[day].Contains(SessionCatalog.Match)) continue;
            // Every slot of a kept day is emitted, changed or not, tagged with its calendar date.
            for (var slot = 0; slot < days[day].Length; slot++)
                output.Add((current, slot, days[day][slot]));
        }
        return output;
    }
}
