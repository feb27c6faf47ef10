using BepInEx.Logging;
using TrainingAssistant;
using UnityEngine.UIElements;

public class WeekViewTests
{
    // Texts logs the language it picks through the plug-in's log.
    public WeekViewTests() => TrainingAssistantPlugin.Logger ??= new ManualLogSource("test");

    static readonly DateOnly Monday = new(2026, 9, 14);

    static IEnumerable<VisualElement> Children(VisualElement element) =>
        Enumerable.Range(0, element.hierarchy.childCount).Select(element.hierarchy.ElementAt);

    static IEnumerable<VisualElement> Tree(VisualElement element) =>
        new[] { element }.Concat(Children(element).SelectMany(Tree));

    static bool Shown(VisualElement element) => element.resolvedStyle.display == DisplayStyle.Flex;

    [Fact]
    public void A_calendar_row_has_seven_days_of_three_slots_dims_the_days_gone_and_draws_the_match_on_its_day()
    {
        int[][] days =
        [
            [0, 200, 300], [1, SessionCatalog.Travel, 300], [2, 101, 300], [4, 5, 300],
            [100, 102, 300], [301, SessionCatalog.Match, 300], [300, 300, 300],
        ];
        var match = new WeekView.MatchLabel("Riverside", "RIV", true, true, 77, 9, "PL", "A");
        var strips = new List<(int Id, VisualElement Element)>();

        var row = WeekView.CalendarRow(Monday, Monday.AddDays(2), days,
            new Dictionary<int, WeekView.MatchLabel> { [5] = match }, Ui.Box(), 35, null, null,
            false, null, null, strips);

        // The left element, then a column a day with its header and three slots.
        Assert.Equal(8, row.hierarchy.childCount);
        Assert.All(Children(row).Skip(1), column => Assert.Equal(4, column.hierarchy.childCount));
        Assert.Equal(days.SelectMany(d => d), strips.Select(s => s.Id));

        // Monday and Tuesday are gone and dimmed, travel on top of its own dimming; today,
        // Wednesday, and the days after keep their opacity.
        Assert.Equal([0.45f, 0.45f, 0.45f, 0.45f, 0.2475f, 0.45f], strips.Take(6).Select(s => (float)Math.Round(s.Element.resolvedStyle.opacity, 4)));
        Assert.All(strips.Skip(6).Take(11), s => Assert.Equal(1f, s.Element.resolvedStyle.opacity));

        // The match takes its slot with the opponent's short name and badge; a rest on the match
        // day is drawn darker and dimmed, as travel is.
        var strip = strips[5 * 3 + 1].Element;
        Assert.Contains(Tree(strip).OfType<Label>(), l => l.text == "RIV");
        Assert.Contains(Tree(strip).OfType<SI.Bindable.SIImage>(), i => i.address == "club_77");
        Assert.Equal(0.55f, strips[5 * 3 + 2].Element.resolvedStyle.opacity);
        Assert.Equal(1f, strips[6 * 3 + 2].Element.resolvedStyle.opacity);
    }

    [Fact]
    public void A_season_has_a_bar_a_week_and_moves_its_frame_and_ticks_without_rebuilding()
    {
        var weeks = Enumerable.Range(0, 4).Select(i => Monday.AddDays(7 * i)).ToList();
        var picked = -1;
        var view = WeekView.Season(weeks, 1, new DateOnly(2026, 6, 1), _ => CalendarType.Normal,
            w => w == weeks[2] ? 2 : 0, w => w == weeks[3], _ => false, _ => false,
            [CalendarType.Normal], null, null, index => picked = index);

        var bars = Children(view.Root).Last();
        Assert.Equal(weeks.Count, bars.hierarchy.childCount);
        var bar = Children(bars).ToList();
        Assert.Equal(weeks.Select(w => w.Day.ToString()), bar.Select(b => Children(b).OfType<Label>().Single().text));
        Assert.Equal(2, Children(Children(bar[2]).ElementAt(1)).Count());

        // Each bar holds its approval tick (the lime line) and its selection frame, shown or not.
        VisualElement Tick(int i) => Children(bar[i]).Single(e => e.resolvedStyle.backgroundColor == Ui.Lime);
        VisualElement Frame(int i) => Children(bar[i]).ElementAt(3);
        Assert.Equal([false, true, false, false], Enumerable.Range(0, 4).Select(i => Shown(Frame(i))));
        Assert.Equal([false, false, false, true], Enumerable.Range(0, 4).Select(i => Shown(Tick(i))));

        view.Select(2);
        view.Mark(0, true);
        Assert.Equal([false, false, true, false], Enumerable.Range(0, 4).Select(i => Shown(Frame(i))));
        Assert.Equal([true, false, false, true], Enumerable.Range(0, 4).Select(i => Shown(Tick(i))));
        Assert.Equal(bar, Children(bars));

        // A click on a bar picks that bar's own week.
        bar[2].Dispatch(new ClickEvent());
        Assert.Equal(2, picked);
    }
}
