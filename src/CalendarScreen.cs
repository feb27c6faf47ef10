/*
 * Finds the calendar on screen and reads it, or turns it to another month. The month dropdown is
 * found first, and the calendar block is reached by climbing up from it. The block's visible
 * elements are then walked to collect each day's session names, which ReadWeeks, Picture and
 * DevMonth all build on. GoToMonth presses the block's Prev or Next button in a loop of callbacks,
 * checking the dropdown's text until the month changes. Shows decides team ownership from the
 * active team name alone.
 */
using BepInEx.Logging;
using SI.Bindable;
using SI.Core;
using UnityEngine.UIElements;

namespace TrainingAssistant;

/// <summary>Where the player is: the month the calendar shows and the team named at its checkbox.</summary>
internal static class CalendarScreen
{
    private const string MonthRow = "MonthDropdown";
    private const string CalendarMarker = "HasData";
    private const string DayEvents = "EventsList";
    private const string SessionName = "Name";
    private const string Opponent = "TeamOpponent";
    private const string PreviousMonth = "Prev";
    private const string NextMonth = "Next";
    private const int MaxMonthSteps = 24;
    private const float MonthTimeout = 1.5f;
    private const float GridSettles = 0.25f;

    // Team editors cover the calendar with widgets of their own; a bare Q finds whichever
    // Calendar was built first and names the month behind the editor.
    internal static VisualElement? Dropdown() => PlanWindow.Uncovered(() =>
        GameUi.Named(MonthRow).Where(GameUi.IsShown).Reverse().FirstOrDefault(GameUi.IsOnTop));

    /// <summary>The calendar panel itself: its month row, day grid and weekday row.</summary>
    private static VisualElement? Block() => BlockOf(Dropdown());

    /// <summary>
    /// Climbs as far as eight parents, stopping at the first ancestor that holds the marker, or at the
    /// root. The result is accepted only if it contains an element named by CalendarMarker, so a
    /// dropdown from some other screen yields null.
    /// </summary>
    private static VisualElement? BlockOf(VisualElement? dropdown)
    {
        if (dropdown == null)
        {
            return null;
        }

        var block = dropdown;
        for (var steps = 0; steps < 8 && block!.Q(CalendarMarker) == null && block.hierarchy.parent != null; steps++)
        {
            block = block.hierarchy.parent;
        }

        return block?.Q(CalendarMarker) != null ? block : null;
    }

    /// <summary>Whether the panel the tracker is drawn over is the real calendar.</summary>
    public static bool OnScreen => Block() != null;

    /// <summary>Where the calendar stands, when asked from the plugin's console.</summary>
    public static string DevMonth()
    {
        // Repeats the walk in DaysOf so the log can show what was found even when the month text
        // can't be parsed.
        var dropdown = Dropdown();
        var words = WordsOf(dropdown);
        var names = Texts.MonthNames();
        var block = BlockOf(dropdown);
        var days = new List<List<string>>();
        void Walk(VisualElement element)
        {
            if (element.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }

            if (element.name == DayEvents)
            {
                days.Add(SessionsOf(element));
                return;
            }

            foreach (var child in GameUi.Children(element))
            {
                Walk(child);
            }
        }

        if (block != null)
        {
            Walk(block);
        }

        // Only the first nine days go to the log, and the returned line lists at most twelve month
        // names.
        TrainingAssistantPlugin.Logger.LogInfo(
            $"[Training] dev grid: block {(block == null ? "none" : GameUi.Describe(block))}, {days.Count} days: " +
            string.Join(" | ", days.Take(9).Select(d => string.Join(",", d))));
        return $"dropdown {(dropdown == null ? "none" : GameUi.Describe(dropdown))} " +
               $"words '{words}' month {ScreenWeek.MonthOf(words, names)} " +
               $"names {string.Join(",", names.Take(12))}";
    }

    /// <summary>Whether the team owns the calendar on screen.</summary>
    public static bool Shows(TeamFacts team, IEnumerable<TeamFacts> all)
    {
        // A first team owns the calendar when no active name can be read, or when that name
        // belongs to no other team in all. Any other team needs an exact match. With first team
        // "A" and reserve "B", an active "B" makes Shows false for A and true for B.
        var active = PlanWindow.Uncovered(TeamScreens.ActiveTeamName);
        if (team.FirstTeam)
        {
            return active == null || !all.Any(other => !other.FirstTeam && other.Name == active);
        }

        return active == team.Name;
    }

    private static string? WordsOf(VisualElement? dropdown) => dropdown == null
        ? null
        : GameUi.Descendants(dropdown).Select(GameUi.TextOf).FirstOrDefault(text => !string.IsNullOrEmpty(text));

    /// <summary>The weeks around the displayed one, read from the grid behind the panel.</summary>
    public static Dictionary<DateOnly, string[][]> ReadWeeks(int weeksLater = 0)
    {
        // Gives an empty dictionary when there is no calendar block or the month word can't be
        // parsed.
        var dropdown = Dropdown();
        var block = BlockOf(dropdown);
        var month = block == null ? null : ScreenWeek.MonthOf(WordsOf(dropdown), Texts.MonthNames());
        return month is (var year, var monthInYear)
            ? ScreenWeek.WeeksOfGrid(year, monthInYear, DaysOf(block!), weeksLater)
            : new Dictionary<DateOnly, string[][]>();
    }

    /// <summary>A screenshot of the grid: the month word, then every day's sessions in grid order.</summary>
    public static string? Picture()
    {
        var dropdown = Dropdown();
        var block = BlockOf(dropdown);
        // The result looks like "word:a/b|c|", with days joined by "|" and a day's sessions joined
        // by "/". An empty day still leaves its separator.
        return block == null
            ? null
            : WordsOf(dropdown) + ":" + string.Join("|", DaysOf(block).Select(day => string.Join("/", day)));
    }

    /// <summary>The days of the grid in row order, each day's session names on their own list.</summary>
    private static List<List<string>> DaysOf(VisualElement block)
    {
        // Hidden elements and everything under them are skipped. The descent stops at a day list,
        // so a list nested inside another is never counted twice.
        var days = new List<List<string>>();
        void Walk(VisualElement element)
        {
            if (element.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }

            if (element.name == DayEvents)
            {
                days.Add(SessionsOf(element));
                return;
            }

            foreach (var child in GameUi.Children(element))
            {
                Walk(child);
            }
        }

        Walk(block);
        return days;
    }

    /// <summary>One day's sessions: names in grid order with "#" in place of each opponent.</summary>
    private static List<string> SessionsOf(VisualElement day)
    {
        // A name element with no text adds "", and each opponent element adds "#". The raw list
        // then goes through ScreenWeek.DaySessions to give the final result.
        var names = new List<string>();
        void Walk(VisualElement element)
        {
            if (element.resolvedStyle.display == DisplayStyle.None)
            {
                return;
            }

            if (element.name == SessionName)
            {
                names.Add(GameUi.TextOf(element) ?? "");
                return;
            }

            if (element.name == Opponent)
            {
                names.Add(ScreenWeek.MatchMark);
                return;
            }

            foreach (var child in GameUi.Children(element))
            {
                Walk(child);
            }
        }

        Walk(day);
        return ScreenWeek.DaySessions(names);
    }

    /// <summary>
    /// Presses the calendar's month stepper until it displays the named month, then calls
    /// done; gives up when the month can't be read, no button answers or it stops turning.
    /// </summary>
    public static void GoToMonth(int year, int month, Action done)
    {
        // Shared by every Step call across the callback chain. Because the check uses a
        // post-increment, the 26th read gives up, which allows at most 25 presses.
        var steps = 0;
        void Step()
        {
            // The dropdown is looked up fresh on each step, since the press may rebuild it.
            var dropdown = Dropdown();
            if (ScreenWeek.MonthOf(WordsOf(dropdown), Texts.MonthNames()) is not { } current || steps++ > MaxMonthSteps)
            {
                done();
                return;
            }

            // Counts months as year*12+month. For a target of year 1, month 3 against year 0,
            // month 11, the offset is 15 - 11 = 4, which is positive, so Next is pressed.
            var offset = year * 12 + month - (current.year * 12 + current.month);
            if (offset == 0)
            {
                // Even after the month already matches, done waits GridSettles seconds.
                GameData.After(GridSettles, done);
                return;
            }

            var block = BlockOf(dropdown);
            // The button is the arrow itself if it casts to SIButton, otherwise the first SIButton
            // among its descendants. A missing or disabled button ends the search by calling done.
            var arrow = block?.Q(offset > 0 ? NextMonth : PreviousMonth);
            if ((arrow?.TryCast<SIButton>() ?? (arrow == null
                    ? null
                    : GameUi.Descendants(arrow).Select(e => e.TryCast<SIButton>())
                        .FirstOrDefault(b => b != null))) is not { } button || !button.enabledInHierarchy)
            {
                done();
                return;
            }

            // The month text is captured before the click, and Written compares later reads of the
            // same dropdown element against it.
            var before = WordsOf(dropdown);
            var pressed = UnityEngine.Time.unscaledTime;
            button.SimulateButtonClick(false);
            void Written()
            {
                if (WordsOf(dropdown) != before)
                {
                    Step();
                    return;
                }

                // Timing uses unscaled time, so a paused game timescale still lets the
                // MonthTimeout limit run out.
                if (UnityEngine.Time.unscaledTime - pressed > MonthTimeout)
                {
                    done();
                    return;
                }

                // Re-queues itself with zero delay until the text changes or the timeout passes.
                // Every exit path calls done or Step exactly once.
                GameData.After(0f, Written);
            }

            GameData.After(0f, Written);
        }

        Step();
    }
}
