/*
 * Holds the season plan that is written as JSON. SeasonPlan is keyed by club and manager, keeps
 * one TeamPlan per team under the team's unique id as a decimal string, and lists the mentoring
 * groups that are waiting. TeamPlan tracks each week's state in collections keyed by the week's
 * string. When a week changes, WeekChanged or AllWeeksChanged clears its approved and written
 * state while keeping its calendar type and its hand edits.
 */
using System.Collections.Generic;

namespace TrainingAssistant;

/// <summary>
/// One team's share of the season plan: the values chosen for it and the weeks settled for it.
/// </summary>
internal class TeamPlan
{
    public Objective? Objective { get; set; }
    public bool UseSuggestion { get; set; }
    public bool CalendarChosen { get; set; }
    public bool Marked { get; set; }
    public string TacticSignature { get; set; }
    public string TacticAreaOrder { get; set; }

    /// <summary>
    /// Clears approval, written state, written days and the fixtures recorded at approval for one
    /// week; Types, HandEdited and ReplacedDays are left as they are.
    /// </summary>
    public void WeekChanged(string week)
    {
        Approved.Remove(week);
        Written.Remove(week);
        WrittenDays.Remove(week);
        FixturesWhenApproved.Remove(week);
    }

    /// <summary>
    /// Does the same as WeekChanged for every week at once.
    /// </summary>
    public void AllWeeksChanged()
    {
        Approved.Clear();
        Written.Clear();
        WrittenDays.Clear();
        FixturesWhenApproved.Clear();
    }

    public Dictionary<string, CalendarType> Types { get; set; } = new();
    public Dictionary<string, int[][]> HandEdited { get; set; } = new();
    public HashSet<string> Approved { get; set; } = new();
    public HashSet<string> Written { get; set; } = new();
    public Dictionary<string, int[][]> WrittenDays { get; set; } = new();
    public Dictionary<string, string> FixturesWhenApproved { get; set; } = new();
    public Dictionary<string, int[][]> ReplacedDays { get; set; } = new();
}

/// <summary>
/// A season's record of what we intended, kept apart from the save.
/// </summary>
internal class SeasonPlan
{
    public long Club { get; set; }
    public long Manager { get; set; }
    public HarvestLevel Harvest { get; set; }
    public bool MentoringIncludeSub20 { get; set; }

    /// <summary>
    /// Creates and stores an empty TeamPlan the first time an id is asked for, so repeated calls
    /// return the same object.
    /// </summary>
    public TeamPlan Team(long uniqueId)
    {
        var key = uniqueId.ToString();
        if (!Teams.TryGetValue(key, out var plan)) Teams[key] = plan = new TeamPlan();
        return plan;
    }

    public List<MentoringWaiting> MentoringWaiting { get; set; } = new();

    public System.Collections.Generic.Dictionary<string, TeamPlan> Teams { get; set; } = new();
}

/// <summary>
/// A mentoring group waiting to be handled: its name, when it was sent, and its players with their names.
/// </summary>
internal class MentoringWaiting
{
    public string Name { get; set; }
    public string Sent { get; set; }
    public List<long> Players { get; set; } = new();
    public List<string> Names { get; set; } = new();
    public List<long> Arriving { get; set; } = new();
}
