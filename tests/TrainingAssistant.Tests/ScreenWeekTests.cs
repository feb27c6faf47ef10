/*
 * Checks ScreenWeek, which reads the texts of the game's training calendar. It picks out day
 * labels and three session names per day, finds which Mondays are on screen and turns a week's
 * names into session ids through a lookup. It also compares the screen with a sent plan, reads
 * month headings and day labels, keeps only the full weeks of a month grid and names the weakest
 * area that no session trains. Ids maps four names to ids; every other name, # included, has none.
 */
using TrainingAssistant;

public class ScreenWeekTests
{
    static readonly Dictionary<string, int> Ids = new() { ["Passing Style"] = 0, ["Build Up"] = 1, ["Rest"] = 300, ["Recovery"] = 301 };
    static int? IdOf(string name) => Ids.TryGetValue(name, out var id) ? id : null;

    // Two weeks from Monday 5 October 2026, each day as its label then slot label and name three times.
    static List<string> TwoWeeks()
    {
        var texts = new List<string>();
        for (var d = 0; d < 14; d++)
        {
            var date = new DateOnly(2026, 10, 5).AddDays(d);
            // Day 9 is the second week's Wednesday, and day 12 is its Saturday, where the middle
            // slot shows # instead of a name.
            texts.AddRange([$"{date:ddd} {date.Day}", "\u200BS1", d == 9 ? "Build Up" : "Passing Style", "S2", d == 12 ? "#" : "Rest", "S3", "Recovery"]);
        }
        return texts;
    }

    [Fact]
    public void The_calendar_texts_give_day_labels_session_names_and_the_Mondays_on_screen()
    {
        var texts = TwoWeeks();
        var labels = ScreenWeek.DayLabels(texts);
        var names = ScreenWeek.SessionNames(texts);

        Assert.Equal(14, labels.Count);
        Assert.Equal("Mon 5", labels[0]);
        // Three names for each of the 14 days.
        Assert.Equal(42, names.Count);
        Assert.Equal(["Passing Style", "Rest", "Recovery"], names.Take(3));

        // Labels carry only a day number; the given date supplies the month and the year.
        var mondays = ScreenWeek.MondaysOnScreen(labels, new DateOnly(2026, 10, 14));
        Assert.Equal([new DateOnly(2026, 10, 5), new DateOnly(2026, 10, 12)], mondays);
        Assert.Equal(1, ScreenWeek.IndexOfWeek(labels, mondays[1]));
        Assert.Equal(-1, ScreenWeek.IndexOfWeek(labels, new DateOnly(2026, 10, 19)));

        var second = ScreenWeek.Days(names, 1, IdOf)!;
        Assert.Equal([1, 300, 301], second[2]);
        // The # on Saturday comes back as 500 instead of leaving the week unread.
        Assert.Equal([0, 500, 301], second[5]);
        // Only two weeks are on screen, so index 2 has none.
        Assert.Null(ScreenWeek.Days(names, 2, IdOf));
    }

    [Fact]
    public void A_day_laid_out_after_its_three_slot_labels_gives_its_three_names()
    {
        // The slot labels come first, then the names, and a stray note between the days adds no
        // name.
        var texts = new List<string> { "Mon 5", "S1", "S2", "S3", "Passing Style", "Rest", "Recovery", "note", "Tue 6", "S1", "S2", "S3", "Build Up", "Rest", "Recovery" };
        Assert.Equal(["Passing Style", "Rest", "Recovery", "Build Up", "Rest", "Recovery"], ScreenWeek.SessionNames(texts));
        Assert.Equal(["Mon 5", "Tue 6"], ScreenWeek.DayLabels(texts));
    }

    [Fact]
    public void A_first_or_last_name_with_no_id_leaves_the_week_unread()
    {
        var names = Enumerable.Repeat("Rest", 21).ToList();
        names[20] = "Unknown";
        // Unlike IdsOf, Days gives up when a name has no id.
        Assert.Null(ScreenWeek.Days(names, 0, IdOf));
    }

    [Fact]
    public void A_sent_plan_is_compared_with_the_screen_for_the_days_to_come_without_match_days()
    {
        var monday = new DateOnly(2026, 10, 5);
        var sent = Enumerable.Range(0, 7).Select(_ => new[] { 0, 300, 301 }).ToArray();
        sent[5] = [0, 500, 301];
        var names = Enumerable.Range(0, 7).Select(_ => new[] { "Passing Style", "Rest", "Recovery" }).ToArray();
        names[3] = ["Build Up", "", "Unknown"];
        // Sunday shows # on screen and Saturday is a match (500) in the sent plan; counting from
        // Wednesday 7 October, these two days add nothing to the share below.
        names[6] = ["Passing Style", "#", "Recovery"];

        // Thursday counts two cells (one differs, one is empty) and Friday three: 3 of 5 kept.
        Assert.Equal(0.6f, ScreenWeek.ShareOnCalendar(monday, sent, names, new DateOnly(2026, 10, 7), IdOf));
        // On Sunday 11 October no day of the week is left to come, so there is no share.
        Assert.Null(ScreenWeek.ShareOnCalendar(monday, sent, names, new DateOnly(2026, 10, 11), IdOf));

        // Where the screen's name is empty or has no id, the sent plan's id stands, so Thursday
        // keeps 300 and 301 and only its Build Up differs.
        var onScreen = ScreenWeek.IdsOf(names, sent, IdOf);
        Assert.Equal([1, 300, 301], onScreen[3]);
        Assert.Equal([0, 500, 301], onScreen[6]);
        var changed = ScreenWeek.Changed(sent, onScreen);
        Assert.Equal([true, false, false], changed[3]);
        // Sunday's # reads as 500, which differs from the sent 300.
        Assert.Equal([false, true, false], changed[6]);

        // Here both shares are below 0.6 and the call is true; with no shares at all it is false.
        Assert.True(ScreenWeek.NoneWentIn([0.2f, 0.5f], 0.6f));
        Assert.False(ScreenWeek.NoneWentIn([], 0.6f));
    }

    [Fact]
    public void Headings_and_labels_give_the_month_and_the_day()
    {
        // An entry may list forms split by |, so Outubro matches the tenth entry and gives month
        // 10.
        string[] months = ["Jan", "Fev", "Mar", "Abr", "Mai", "Jun", "Jul", "Ago", "Set", "Out.|Outubro", "Nov", "Dez"];
        var heading = ScreenWeek.MonthOf("Outubro de 2026", months);
        Assert.Equal((2026, 10), (heading!.Value.year, heading.Value.month));
        Assert.Equal((2026, 2), ScreenWeek.MonthOf("Feb 2026", ["Jan", "Feb", "Mar"]));
        // A heading without a year gives null.
        Assert.Null(ScreenWeek.MonthOf("October", ["October"]));
        // The day comes out as 12, not as the year or the month.
        Assert.Equal(12, ScreenWeek.DayOfLabel("2025年3月12日"));
        Assert.Null(ScreenWeek.DayOfLabel("Monday"));
    }

    [Fact]
    public void Only_the_full_weeks_of_a_month_grid_are_kept_under_their_Mondays()
    {
        // Sixteen cells from Monday 28 September, the Monday before 1 October 2026; cell 9 holds
        // one session instead of three.
        var days = Enumerable.Range(0, 16).Select(d => (IReadOnlyList<string>)(d == 9 ? ["Rest"] : ["Rest", "Rest", "Rest"])).ToList();
        var weeks = ScreenWeek.WeeksOfGrid(2026, 10, days);
        // Cells 0 to 6 are kept; the week of cells 7 to 13 is dropped because of cell 9, and cells
        // 14 and 15 make no full week.
        Assert.Equal([new DateOnly(2026, 9, 28)], weeks.Keys);
    }

    [Fact]
    public void The_weakest_area_without_a_session_is_named()
    {
        AreaScore[] areas = [new(TacticalArea.PassingStyle, 40, 5), new(TacticalArea.BuildUp, 40, 3), new(TacticalArea.PressingTrap, 70, 1)];
        // Passing Style and Build Up tie at 40, but id 1 trains Build Up, so Passing Style is the
        // one left out.
        Assert.Equal(TacticalArea.PassingStyle, ScreenWeek.WeakestLeftOut([[1, 300]], areas)!.Value.Area);
        // Ids 0, 1 and 6 cover all three areas, so nothing is left out.
        Assert.Null(ScreenWeek.WeakestLeftOut([[0, 1, 6]], areas));
    }
}
