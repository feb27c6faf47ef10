/*
 * The tactic card's pitch sketch and its familiarity bars are checked on a card built from one
 * fixed tactic and team. Each test walks the built element tree depth first and finds parts by
 * label text or by resolved background colour, so a change to those colours or texts in the card
 * breaks the lookups even when the layout is unchanged.
 */
using BepInEx.Logging;
using TrainingAssistant;
using UnityEngine.UIElements;

public class TacticCardTests
{
    // Texts logs the language it picks through the plug-in's log.
    public TacticCardTests() => TrainingAssistantPlugin.Logger ??= new ManualLogSource("test");

    // A 4-4-2: the keeper, four defenders with the two central ones split by their side flags,
    // four midfielders and two strikers.
    static readonly long[] FourFourTwo =
    [
        0x1, 0x4, 0x10 | 0x10_0000, 0x10 | 0x20_0000, 0x8,
        0x100, 0x400 | 0x10_0000, 0x400 | 0x20_0000, 0x200, 0x4000 | 0x10_0000, 0x4000 | 0x20_0000,
    ];

    /// <summary>
    /// The values 55, 70, 48 and 30 are the ones the grid test reads back, in that order, as the
    /// Understanding, Ability, BuyIn and Information cells.
    /// </summary>
    static readonly TacticFacts Tactic = new("Gegenpress", "Counter", 0, "", [], 61, 55, 70, 48, 30,
        [], "", FourFourTwo);

    static readonly TeamFacts Team = new("Riverside", "RIV", 7, true, false, true, false, null);

    /// <summary>
    /// Yields the element first and then each child's subtree in hierarchy order, so Single and
    /// Where below reach labels and dots nested at any depth.
    /// </summary>
    static IEnumerable<VisualElement> Tree(VisualElement element) =>
        new[] { element }.Concat(Enumerable.Range(0, element.hierarchy.childCount)
            .SelectMany(i => Tree(element.hierarchy.ElementAt(i))));

    static IEnumerable<string> Words(VisualElement element) => Tree(element).OfType<Label>().Select(l => l.text);

    [Fact]
    public void The_pitch_puts_every_player_of_the_formation_on_the_sketch_spot_of_his_place()
    {
        var card = TacticCard.Build(Tactic, Team, 0, false, 310);

        var pitch = Tree(card).Single(e => e is not Label && e.resolvedStyle.backgroundColor == Ui.Hex("#1d3a2a"));
        // Dividing the laid-out centres by this scale turns pixels back into sketch units, and
        // rounding to three places absorbs float error, so the dots compare directly with
        // TacticSketch.Spot.
        var scale = pitch.layout.width / TacticSketch.Width;
        Assert.Equal(284f, pitch.layout.width);
        var dots = Tree(pitch).Where(e => e.resolvedStyle.backgroundColor == Ui.Hex("#eef2ee"))
            .Select(e => (Math.Round(e.layout.center.x / scale, 3), Math.Round(e.layout.center.y / scale, 3)));
        // The dots must come out one per formation entry and in the same order as FourFourTwo.
        Assert.Equal(FourFourTwo.Select(TacticSketch.Spot).Select(s => ((double)s.X, (double)s.Y)), dots);
    }

    [Fact]
    public void One_team_gets_the_bars_as_a_list_with_their_notes_and_several_teams_as_a_grid_without()
    {
        var list = Words(TacticCard.Build(Tactic, Team, 0, false, 362)).ToList();
        // At 362 wide with one team, exactly one bar carries the rising note and three carry the
        // not-training note.
        Assert.Single(list, Texts.Of("RisesWithTraining"));
        Assert.Equal(3, list.Count(t => t == Texts.Of("NotTraining")));
        Assert.Equal(Texts.Of("RisesWithTraining"),
            list[list.IndexOf(Texts.Of("Understanding")) + 1]);

        // In the grid each cell holds a bar's name, its gauge and its value, and no note.
        var grid = TacticCard.Build(Tactic, Team, 0, false, 362, teamsInClub: 2);
        var texts = Words(grid).ToList();
        Assert.DoesNotContain(Texts.Of("RisesWithTraining"), texts);
        Assert.DoesNotContain(Texts.Of("NotTraining"), texts);
        var names = new[] { "Understanding", "Ability", "BuyIn", "Information" }.Select(k => Texts.Of(k)).ToList();
        // Each cell is the parent of a bar's name label, and its last label holds the value.
        var cells = Tree(grid).OfType<Label>().Where(l => names.Contains(l.text)).Select(l => l.hierarchy.parent).ToList();
        Assert.Equal(["55", "70", "48", "30"], cells.Select(c => Words(c).Last()));
        Assert.Same(cells[0].hierarchy.parent, cells[1].hierarchy.parent);
        Assert.Same(cells[2].hierarchy.parent, cells[3].hierarchy.parent);
        Assert.NotSame(cells[0].hierarchy.parent, cells[2].hierarchy.parent);
    }
}
