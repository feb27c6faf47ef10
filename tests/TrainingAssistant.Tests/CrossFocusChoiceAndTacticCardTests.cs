using System.Globalization;
using System.Text.RegularExpressions;

namespace TrainingAssistant.Tests;

// Jobs reached by a pointer on elements with neither name nor text, or drawn from the tactic's slots,
// from the planner on the sample world in the runner: the window's close cross, the Individual page's
// focus choice, and the tactic card's players.
public class CrossFocusChoiceAndTacticCardTests
{
    static readonly string[] IndividualPage = WriteJobsTests.OpenPlanner.Concat(new[] { "click Individual training", "wait 6" }).ToArray();

    // The centre of the first shown line at or after the one that matches `from` and holds `what`, as
    // `x,y` for the runner's pointer.
    static string Centre(string shown, string from, string what)
    {
        var lines = shown.Split('\n');
        var box = Regex.Match(lines.Skip(Array.FindIndex(lines, l => l.Contains(from))).First(l => l.Contains(what)), @"\[(-?\d+),(-?\d+) (\d+)x(\d+)\]");
        float Part(int i) => float.Parse(box.Groups[i].Value, CultureInfo.InvariantCulture);
        return FormattableString.Invariant($"{Part(1) + Part(3) / 2},{Part(2) + Part(4) / 2}");
    }

    [Fact]
    public void The_window_closes_by_its_cross()
    {
        var game = new WriteJobsTests.Game();
        var cross = Centre(game.Play(WriteJobsTests.OpenPlanner.Append("show training-assistant-window").ToArray()), "#training-assistant-window", "ui-concepts-cross_small");

        var output = game.Play(WriteJobsTests.OpenPlanner.Concat(new[] { "click " + cross, "wait 1", "show training-assistant-window" }).ToArray());

        Assert.EndsWith("no shown element \"training-assistant-window\"", output.Trim());
    }

    [Fact]
    public void A_focus_chosen_in_the_focus_choice_goes_into_the_game_and_reads_back_as_taken()
    {
        var game = new WriteJobsTests.Game();
        var chevron = Centre(game.Play(IndividualPage.Append("show training-assistant-window").ToArray()), "\"Nuno Faria\"", "chevron-down");

        var output = game.Play(IndividualPage.Concat(new[] { "click " + chevron, "wait 1", "click Heading", "wait 1",
            "click Finishing; should train", "wait 1", "click Apply", "wait 8", "show",
            "data Human.Club.TrainingTeams.0.PlayersAvailableForTraining.5.PlayerTraining.AdditionalFocus.IndividualTrainingType.Name" }).ToArray());

        Assert.Contains("The individual training of 1 player is in the game.", output);
        Assert.Equal("Heading", output.Trim().Split('\n')[^1].Trim());
    }

    [Fact]
    public void The_tactic_card_draws_each_of_the_eleven_players_on_a_spot_of_his_own()
    {
        var output = new WriteJobsTests.Game().Play(WriteJobsTests.OpenPlanner.Append("show training-assistant-window").ToArray());

        var spots = output.Split('\n').Where(l => l.Contains("back #EEF2EE")).Select(l => Regex.Match(l, @"\[[^\]]+\]").Value).ToList();
        Assert.Equal(11, spots.Count);
        Assert.Equal(11, spots.Distinct().Count());
    }
}
