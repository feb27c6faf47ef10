/*
 * Warnings is checked on recorded tactics and fixtures: whether a changed tactic warrants a
 * warning, which match days moved and which approved weeks must be redone.
 */
using TrainingAssistant;

public class WarningsTests
{
    static TacticFacts Tactic(string name, int passing, int pressing) => new(
        name, "", 0, "Balanced", ["Short"], 60, 55, 50, 45, 40,
        [new AreaScore(TacticalArea.PassingStyle, passing, 10), new AreaScore(TacticalArea.PressingTrap, pressing, 10)], "",
        [1, 2], 3, 4);

    [Fact]
    public void A_tactic_change_warns_only_when_the_recorded_tactic_and_its_area_order_both_differ()
    {
        var before = Tactic("4-4-2", 50, 60);
        var team = new TeamPlan { TacticSignature = Warnings.Signature(before), TacticAreaOrder = Warnings.AreaOrder(before) };

        Assert.Equal("PassingStyle,PressingTrap", team.TacticAreaOrder);
        // A warning needs both a different name and a different area order: passing 70 over
        // pressing 60 reverses the recorded 50-then-60 order, while 50 against 65 keeps it.
        Assert.True(Warnings.TacticWarning(team, Tactic("4-3-3", 70, 60)));
        Assert.True(Warnings.TacticWarning(before, Tactic("4-3-3", 70, 60)));
        Assert.False(Warnings.TacticWarning(team, Tactic("4-3-3", 50, 65)));
        Assert.False(Warnings.TacticWarning(team, Tactic("4-4-2", 70, 60)));
        Assert.False(Warnings.TacticWarning(new TeamPlan(), Tactic("4-3-3", 70, 60)));
    }

    [Fact]
    public void A_moved_match_shows_as_days_added_and_removed_and_its_approved_week_is_redone()
    {
        // A negative day is dropped and the rest are sorted by day, each written as its day and a
        // letter from the flag: true gives F, false gives C.
        var then = Warnings.FixtureKey([new Fixture(6, true), new Fixture(5, false), new Fixture(-1, false)]);
        Assert.Equal("5C,6F", then);

        var (added, removed) = Warnings.MatchesMoved(then, [new Fixture(4, false), new Fixture(6, false), new Fixture(7, true)]);
        Assert.Equal([4], added);
        Assert.Equal([5], removed);

        var team = new TeamPlan();
        team.Approved.UnionWith(["2026-10-12", "2026-10-05", "2026-10-19"]);
        team.FixturesWhenApproved["2026-10-05"] = then;
        team.FixturesWhenApproved["2026-10-12"] = then;
        var now = new Dictionary<string, IReadOnlyList<Fixture>>
        {
            ["2026-10-05"] = [new Fixture(4, false), new Fixture(6, true)],
            ["2026-10-12"] = [new Fixture(5, false), new Fixture(6, true)],
            ["2026-10-19"] = [],
        };
        // Only the first week's fixtures now differ from the key stored with it; the second still
        // gives 5C,6F, and the third has no stored key.
        Assert.Equal(["2026-10-05"], Warnings.WeeksToRedo(team, now));
    }
}
