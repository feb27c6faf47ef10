/*
 * Turns the flat texts of the on-screen calendar into names, dates and session ids, and compares
 * them with a sent plan. DayLabels and SessionNames split the texts around the slot labels.
 * DayOfLabel, MonthOf, MondaysOnScreen and IndexOfWeek tie labels to dates, and Days, IdsOf and
 * WeeksOfGrid turn the names into 7×3 id grids. ShareOnCalendar, Changed and WeakestLeftOut then
 * compare grids with the plan. All methods are static and share only the constants.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TrainingAssistant;

/// <summary>
/// Reads the team's calendar as it is on screen: the text of its 21 cells (3 sessions a day, 7 days a week).
/// </summary>
internal static class ScreenWeek
{
    private const int SessionsInDay = 3;
    private const int DaysInWeek = 7;
    /// <summary>
    /// The id that IdsOf and Days give a match cell, and the value ShareOnCalendar looks for to
    /// skip match days.
    /// </summary>
    private const int MatchSession = 500;

    public const string MatchMark = "#";

    /// <summary>
    /// The name a cell holds: from the character after its index marker up to the boundary that follows, or the
    /// whole text without its boundary marks when there is no index marker.
    /// </summary>
    public static string ReadableName(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return "";
        int index = raw.IndexOf('\u0002');
        if (index < 0)
            return raw.Trim('\u0001').Trim();
        // Example: index marker, then "Sprint", then a boundary, then more text gives "Sprint".
        // Without a later boundary, everything after the index marker is taken.
        int boundary = raw.IndexOf('\u0001', index + 1);
        string name = boundary >= 0 ? raw.Substring(index + 1, boundary - index - 1) : raw.Substring(index + 1);
        return name.Trim();
    }

    /// <summary>The names of a day's texts, without the lines that start with a tag.</summary>
    public static List<string> DaySessions(IReadOnlyList<string> names) =>
        names.Where(name => !name.StartsWith('<')).ToList();

    /// <summary>A text without its zero-width spaces and surrounding blanks.</summary>
    public static string Plain(string? text) => (text ?? "").Replace("\u200B", "").Trim();

    /// <summary>The day of the month a label shows, <see langword="null"/> when it shows no number.</summary>
    public static int? DayOfLabel(string? label)
    {
        // A number marked with 日 or 일 wins over the first number, so "2025年3月12日" gives 12, not
        // 2025. With no digits, the empty value fails to parse and the result is null.
        var marked = Regex.Match(label ?? "", @"([0-9]+)\s*[日일]");
        var digits = marked.Success ? marked.Groups[1] : Regex.Match(label ?? "", "[0-9]+");
        return int.TryParse(digits.Value, out int day) ? day : null;
    }

    /// <summary>
    /// The year and month a heading names: its four-digit year and the longest month name found in it. Each entry of
    /// the month names may hold several forms split by '|'; their position counts modulo twelve.
    /// </summary>
    public static (int year, int month)? MonthOf(string? words, IReadOnlyList<string>? monthNames = null)
    {
        if (string.IsNullOrEmpty(words))
            return null;
        // Takes the first run of four digits, which may sit inside a longer number.
        var year = Regex.Match(words, "[0-9]{4}");
        if (!year.Success)
            return null;
        // The default list holds 24 names, Portuguese then English, so English January at index 12
        // gives 12 % 12 + 1 = 1.
        monthNames ??= new[] { "pt-PT", "en-GB" }
            .SelectMany(culture => CultureInfo.GetCultureInfo(culture).DateTimeFormat.MonthNames.Take(12))
            .ToList();

        int month = -1;
        int longest = 0;
        for (int i = 0; i < monthNames.Count; i++)
        {
            foreach (string variant in monthNames[i].Split('|', StringSplitOptions.None).Select(form => form.TrimEnd('.')))
            {
                // Strict > means ties keep the earlier entry. An empty form never matches, because
                // longest starts at 0.
                if (variant.Length > longest && words.Contains(variant, StringComparison.OrdinalIgnoreCase))
                {
                    longest = variant.Length;
                    month = i;
                }
            }
        }
        return month >= 0 ? (int.Parse(year.Value), month % 12 + 1) : null;
    }

    /// <summary>
    /// The weeks of a month's grid, each by its Monday: only the weeks whose seven days all hold three sessions.
    /// </summary>
    public static Dictionary<DateOnly, string[][]> WeeksOfGrid(int year, int month,
        IReadOnlyList<IReadOnlyList<string>> days, int weeksLater = 0)
    {
        var weeks = new Dictionary<DateOnly, string[][]>();
        var firstMonday = SeasonRules.MondayOf(new DateOnly(year, month, 1)).AddDays(weeksLater * DaysInWeek);
        // Trailing days short of a full week are ignored. A skipped week still advances w, so the
        // keys of later weeks stay on their own dates.
        for (int w = 0; (w + 1) * DaysInWeek <= days.Count; w++)
        {
            var week = days.Skip(w * DaysInWeek).Take(DaysInWeek).ToList();
            if (week.All(day => day.Count == SessionsInDay))
                weeks[firstMonday.AddDays(w * DaysInWeek)] = week.Select(day => day.ToArray()).ToArray();
        }
        return weeks;
    }

    /// <summary>The ids of a week's names: a match stays a match, and a name with no id keeps the plan's session.</summary>
    public static int[][] IdsOf(string[][] names, int[][] plan, Func<string, int?> idOf) =>
        names.Select((day, d) => day.Select((name, s) =>
            name == MatchMark ? MatchSession : idOf(name) ?? plan[d][s]).ToArray()).ToArray();

    /// <summary>
    /// The share of the week's coming sessions on the calendar that are the ones sent, days with a match left out.
    /// An empty cell counts as not kept; a name with no id is not counted. <see langword="null"/> when nothing counts.
    /// </summary>
    public static float? ShareOnCalendar(DateOnly week, int[][] sent, string[][] names, DateOnly today,
        Func<string, int?> idOf)
    {
        int counted = 0;
        int kept = 0;
        for (int d = 0; d < DaysInWeek; d++)
        {
            // Days up to and including today, days sent as a match and days showing the match mark
            // are all left out.
            if (week.AddDays(d) <= today || sent[d].Contains(MatchSession) || names[d].Contains(MatchMark))
                continue;
            for (int s = 0; s < SessionsInDay; s++)
            {
                // Example over two counted days: one empty cell, one unknown name and four known
                // names, three of them matching, gives counted 5 and kept 3, so 0.6.
                if (names[d][s].Length == 0)
                    counted++;
                else if (idOf(names[d][s]) is int id)
                {
                    counted++;
                    if (id == sent[d][s])
                        kept++;
                }
            }
        }
        return counted == 0 ? null : (float)kept / counted;
    }

    /// <summary>Whether there are shares and every one of them stays below what is enough.</summary>
    public static bool NoneWentIn(IReadOnlyCollection<float> shares, float enough) =>
        shares.Count > 0 && shares.All(share => share < enough);

    /// <summary>The names that stand for more than one id, compared without case.</summary>
    public static HashSet<string> NamedTwice(IEnumerable<(string, int)> names)
    {
        var firstId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var twice = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, id) in names)
        {
            string plain = Plain(name);
            // TryAdd fails only for a name already seen. The name is flagged only when its earlier
            // id differs, so the same name with the same id twice is not flagged.
            if (!firstId.TryAdd(plain, id) && firstId[plain] != id)
                twice.Add(plain);
        }
        return twice;
    }

    /// <summary>
    /// The sessions out of the cells' texts: the text after each slot label, and where all three slot labels follow
    /// one another, the day laid out after them.
    /// </summary>
    public static List<string> SessionNames(IReadOnlyList<string> texts, IReadOnlyList<string>? slots = null)
    {
        slots ??= DefaultSlots;
        var flat = texts.Select(Plain).ToList();
        var names = new List<string>();
        // Stops before the last text, since each slot label needs a following text.
        for (int i = 0; i + 1 < flat.Count; i++)
        {
            // After i += 2, the loop's increment lands on the first text of the day, so scanning
            // goes on inside it.
            if (flat[i] == slots[0] && i + 2 < flat.Count && flat[i + 1] == slots[1] && flat[i + 2] == slots[2])
            {
                names.AddRange(DayAfterSlots(flat, i + 3, slots[0]));
                i += 2;
            }
            else if (slots.Contains(flat[i]))
                names.Add(flat[i + 1]);
        }
        return names;

        // The day that follows the three slot labels: the texts up to the next first slot.
        static IEnumerable<string> DayAfterSlots(IReadOnlyList<string> texts, int start, string firstSlot)
        {
            int day = start;
            while (day < texts.Count && texts[day] != firstSlot)
                day++;
            // When another first slot follows, the text just before it is dropped, because that
            // text is the next day's label (see DayLabels).
            var inside = texts.Skip(start).Take(day - start - (day < texts.Count ? 1 : 0)).ToList();
            // An even count leaves one over: the last one goes.
            if (inside.Count % 2 == 0 && inside.Count > 0)
                inside.RemoveAt(inside.Count - 1);
            return inside.Count >= 3 ? new[] { inside[0], inside[1], inside[^1] } : inside;
        }
    }

    /// <summary>
    /// The sessions of one week of the names, each as the id its name stands for. A middle session with no id is a
    /// match; any other session with no id leaves the week unread.
    /// </summary>
    public static int[][]? Days(IReadOnlyList<string> names, int week, Func<string, int?> idOf)
    {
        // Week 1 starts at name 21; a list shorter than the week's end gives null.
        int first = week * DaysInWeek * SessionsInDay;
        if (names.Count < first + (DaysInWeek * SessionsInDay))
            return null;
        var days = new int[DaysInWeek][];
        for (int d = 0; d < DaysInWeek; d++)
        {
            days[d] = new int[SessionsInDay];
            for (int s = 0; s < SessionsInDay; s++)
            {
                string name = names[first + (d * SessionsInDay) + s];
                int? id = idOf(name);
                // An unknown middle name becomes MatchSession; an unknown first or third name
                // makes the whole week null.
                if (id is null && s != 1)
                    return null;
                days[d][s] = id ?? MatchSession;
            }
        }
        return days;
    }

    /// <summary>The labels of the days: the text just before each first slot label.</summary>
    public static List<string> DayLabels(IReadOnlyList<string> texts, IReadOnlyList<string>? slots = null)
    {
        slots ??= DefaultSlots;
        var labels = new List<string>();
        // Starts at 1 because each label is the text before a first slot label; both sides are
        // compared after Plain.
        for (int i = 1; i < texts.Count; i++)
            if (Plain(texts[i]) == slots[0])
                labels.Add(Plain(texts[i - 1]));
        return labels;
    }

    /// <summary>
    /// Compares the first label of each block of seven with the Monday's day of the month, not its
    /// month, and gives -1 when none matches.
    /// </summary>
    public static int IndexOfWeek(IReadOnlyList<string> dayLabels, DateOnly monday)
    {
        for (int i = 0; i * DaysInWeek < dayLabels.Count; i++)
            if (DayOfLabel(dayLabels[i * DaysInWeek]) == monday.Day)
                return i;
        return -1;
    }

    /// <summary>
    /// The Mondays of the weeks the calendar is showing now: the Monday within half a year of today, nearest to it,
    /// whose day is the one of the first label, and a week on for each further full week of labels.
    /// </summary>
    public static List<DateOnly> MondaysOnScreen(IReadOnlyList<string> dayLabels, DateOnly today)
    {
        var mondays = new List<DateOnly>();
        if (dayLabels.Count < DaysInWeek || DayOfLabel(dayLabels[0]) is not int day)
            return mondays;

        var here = SeasonRules.MondayOf(today);
        // Checks 53 Mondays, 26 weeks either side of today's. When none has the label's day,
        // FirstOrDefault gives the default date and the list stays empty.
        var monday = Enumerable.Range(-26, 53).Select(week => here.AddDays(week * DaysInWeek))
                               .Where(monday => monday.Day == day)
                               .OrderBy(monday => Math.Abs(monday.DayNumber - today.DayNumber))
                               .FirstOrDefault();
        if (monday == default)
            return mondays;
        // Adds one Monday per full seven labels, so ten labels still give one week.
        for (int i = 0; (i + 1) * DaysInWeek <= dayLabels.Count; i++)
            mondays.Add(monday.AddDays(i * DaysInWeek));
        return mondays;
    }

    /// <summary>
    /// The weakest area no session of the days goes into. <see langword="null"/> while every area has a session.
    /// </summary>
    public static AreaScore? WeakestLeftOut(int[][] days, IEnumerable<AreaScore> areas)
    {
        // Every id in the days counts, MatchSession included, and each area is looked up by its
        // Area value cast to int.
        var asked = new HashSet<int>(days.SelectMany(day => day));
        // Lowest Overall comes first, with Training breaking ties.
        foreach (var area in areas.OrderBy(score => score.Overall).ThenBy(score => score.Training))
            if (!asked.Contains((int)area.Area))
                return area;
        return null;
    }

    /// <summary>Which of a week's cells differ between the two plans.</summary>
    public static bool[][] Changed(int[][] before, int[][] now) =>
        before.Select((day, d) => day.Select((id, s) => id != now[d][s]).ToArray()).ToArray();

    /// <summary>
    /// The slot labels used when none are passed, in order: first, second and third session.
    /// </summary>
    private static readonly string[] DefaultSlots = ["S1", "S2", "S3"];
}
