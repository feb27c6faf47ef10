/*
 * Checks the individual-training rules on fixed inputs: ranking focus choices against a player's
 * role attributes, keeping or replacing a current focus, choosing an intensity, picking a wanted
 * focus, finding the heaviest attribute and reading a mood level. Attributes gives two key
 * attributes, one preferable attribute and one with weight zero.
 */
using TrainingAssistant;

public class IndividualRulesTests
{
    static readonly RoleAttribute[] Attributes =
    [
        new("Passing", 12, IndividualRules.KeyAttribute),
        new("Vision", 16, IndividualRules.PreferableAttribute),
        new("Strength", 5, 0),
        new("Pace", 18, IndividualRules.KeyAttribute),
    ];

    [Fact]
    public void RankFocus_puts_the_focus_leaning_most_on_weak_key_attributes_first_and_drops_the_unbacked()
    {
        // Power is dropped because Strength has weight zero and Jumping is not among the
        // attributes. Playmaking leans 20/3 on its three attributes and ranks ahead of Quickness
        // at 4.
        var ranked = IndividualRules.RankFocus(Attributes,
        [
            new FocusChoice("Quickness", ["Pace"]),
            new FocusChoice("Power", ["Strength", "Jumping"]),
            new FocusChoice("Playmaking", ["Passing", "Vision", "Strength"]),
            new FocusChoice("Sight", ["Vision"]),
        ]);

        Assert.Equal(["Playmaking", "Quickness", "Sight"], ranked.Select(r => r.Choice.Name));
        Assert.Equal(20f / 3, ranked[0].LeanOnOwn, 3);
        Assert.Equal(4f, ranked[1].LeanOnOwn);
    }

    [Fact]
    public void SuggestFocus_keeps_a_current_focus_among_the_first_three_and_otherwise_takes_the_best()
    {
        // A and C map to Passing, and B and D map to Vision, and names then holds the ranked
        // order.
        var ranked = IndividualRules.RankFocus(Attributes,
            new[] { "A", "B", "C", "D" }.Select((name, i) => new FocusChoice(name, [Attributes[i % 2].Name])).ToList());
        var names = ranked.Select(r => r.Choice.Name).ToList();

        // A current focus ranked third stays, but one ranked fourth, or None, gives way to the top
        // choice; with nothing ranked, None stays.
        Assert.Equal(names[2], IndividualRules.SuggestFocus(names[2], ranked));
        Assert.Equal(names[0], IndividualRules.SuggestFocus(names[3], ranked));
        Assert.Equal(names[0], IndividualRules.SuggestFocus("None", ranked));
        Assert.Equal("None", IndividualRules.SuggestFocus("None", []));
    }

    [Fact]
    public void A_recommended_intensity_changes_only_a_working_one_within_the_list()
    {
        string[] offered = ["a", "b", "c", "d", "e"];
        // Only third values from 10000 to 10003 change an intensity here: 9999 and 10004 leave "a"
        // as it is, "e" stays at 10000, and "x", which is not offered, comes back unchanged.
        Assert.Equal("b", IndividualRules.RecommendedIntensity("c", offered, 10000));
        Assert.Equal("e", IndividualRules.RecommendedIntensity("a", offered, 10003));
        Assert.Equal("a", IndividualRules.RecommendedIntensity("a", offered, 10004));
        Assert.Equal("a", IndividualRules.RecommendedIntensity("a", offered, 9999));
        Assert.Equal("e", IndividualRules.RecommendedIntensity("e", offered, 10000));
        Assert.Equal("x", IndividualRules.RecommendedIntensity("x", offered, 10000));
    }

    [Fact]
    public void The_wanted_focus_on_offer_and_the_heaviest_attribute_are_picked()
    {
        FocusChoice[] offered = [new("A", []), new("B", [])];
        // The first wanted name that is on offer wins, so B beats A; with no wanted name on offer,
        // the current focus C stays.
        Assert.Equal("B", IndividualRules.HarvestFocus("C", offered, ["X", "B", "A"]));
        Assert.Equal("C", IndividualRules.HarvestFocus("C", offered, ["X"]));
        // Passing is the only key attribute of the three.
        Assert.Equal("Passing", IndividualRules.HeaviestAttribute(new FocusChoice("P", ["Strength", "Vision", "Passing"]), Attributes)?.Name);
        // The mood text matches the second entry with spaces trimmed and case ignored, which gives
        // 2.
        Assert.Equal(2, IndividualRules.FaceLevel(" content ", ["Upset|Unhappy", "Content"]));
    }
}
