/*
 * Compares a team's stored plan facts with the current tactic and fixtures by reducing each to a
 * comparable string. Signature and AreaOrder flatten a tactic, and FixtureKey flattens a week's
 * fixtures into day-plus-venue entries for days 0 to 6. The tactic warnings fire only when both
 * the signature and the area order differ. WeeksToRedo rebuilds each approved week's key from the
 * current fixtures and skips weeks missing from either dictionary, while MatchesMoved reads a
 * stored key back into days.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant;

/// <summary>
/// Pure building blocks of the plan warnings: the tactic warning (the tactic's area ordering
/// changed) and the fixture warnings (which approved weeks should be redone, and which match
/// days moved).
/// </summary>
internal static class Warnings
{
    /// <summary>The parts of the game's tactic that identify it: slot, name, instructions,
    /// positions and both lines.</summary>
    public static string Signature(TacticFacts tactic)
        => $"{tactic.PrimarySlot}|{tactic.Name}|" +
           $"{string.Join(",", tactic.Instructions)}|" +
           $"{string.Join(",", tactic.Positions ?? Array.Empty<long>())}|" +
           $"{tactic.LineOfEngagement}|{tactic.DefensiveLine}";

    /// <summary>Whether the areas' ordering differs between the two tactics.</summary>
    public static bool AreasChanged(TacticFacts before, TacticFacts now)
        => AreaOrder(before) != AreaOrder(now);

    /// <summary>Fires only when the signature differs and the area ordering differs too: a
    /// changed signature without a reorder leaves the plan as it is.</summary>
    public static bool TacticWarning(TacticFacts before, TacticFacts now)
        => Signature(before) != Signature(now) && AreasChanged(before, now);

    /// <summary>The same check against what the team plan recorded: fires only when a signature
    /// and an area ordering were recorded and both differ from the current tactic.</summary>
    public static bool TacticWarning(TeamPlan team, TacticFacts now)
        => team.TacticSignature != null && team.TacticSignature != Signature(now)
           && team.TacticAreaOrder != null && team.TacticAreaOrder != AreaOrder(now);

    /// <summary>The areas ordered by Overall, then Training.</summary>
    public static string AreaOrder(TacticFacts tactic)
        => string.Join(",", tactic.Areas
            .OrderBy(a => a.Overall)
            .ThenBy(a => a.Training)
            .Select(a => a.Area));

    /// <summary>The fixtures' comparable shape: day plus venue for the days 0-6, in day order.</summary>
    public static string FixtureKey(IEnumerable<Fixture> fixtures)
        => string.Join(",", fixtures
            .Where(f => f.Day is >= 0 and <= 6)
            .OrderBy(f => f.Day)
            .Select(f => f.Day + (f.Away ? "F" : "C")));

    /// <summary>Which days the week's matches were added to or removed from, parsed from a
    /// stored fixture key ("5C,6F").</summary>
    public static (IReadOnlyList<int> Added, IReadOnlyList<int> Removed) MatchesMoved(string then, IEnumerable<Fixture> now)
    {
        // Each stored entry loses its final venue letter before the day is parsed, so "5C,6F"
        // gives [5, 6]. An empty key gives an empty list. A venue-only change therefore reports no
        // moved day.
        var was = then.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(match => int.Parse(match[..^1])).ToList();
        // The current days use the same 0 to 6 filter as FixtureKey, so both sides cover the same
        // range of days.
        var days = now.Where(f => f.Day is >= 0 and <= 6).Select(f => f.Day).ToList();
        // Except is a set difference that also drops duplicates. For example, was [5, 6] against
        // now [4, 6] gives Added [4] and Removed [5].
        return (days.Except(was).ToList(), was.Except(days).ToList());
    }

    /// <summary>The approved weeks whose recorded fixture key no longer matches the current
    /// fixtures, in week-key order.</summary>
    public static IReadOnlyList<string> WeeksToRedo(TeamPlan team,
        IReadOnlyDictionary<string, IReadOnlyList<Fixture>> fixturesNow)
        => team.Approved
            .Where(week => team.FixturesWhenApproved.TryGetValue(week, out var key)
                && fixturesNow.TryGetValue(week, out var now)
                && FixtureKey(now) != key)
            .OrderBy(week => week).ToList();
}
