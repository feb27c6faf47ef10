namespace TrainingAssistant.Tests;

// The planner's jobs that start from the game's own screens and pictures, on the sample world in the runner.
public class WindowJobsTests
{
    const long FirstTeam = 5001;

    static void Planned(SeasonPlan plan)
    {
        plan.Team(FirstTeam).Objective = Objective.Balanced;
        plan.Team(FirstTeam).CalendarChosen = true;
    }

    [Fact]
    public void The_card_beside_a_weeks_training_message_opens_the_planner_on_that_week()
    {
        // The game starts on the message of the week of 10 August.
        var output = new WriteJobsTests.Game(plan: Planned).Play("wait 2", "click training-assistant-card", "wait 4", "show training-assistant-window");

        Assert.Contains("\"Week of 10 Aug:\"", output);
    }

    [Fact]
    public void The_individual_and_mentoring_pages_show_the_players_own_photos()
    {
        var output = new WriteJobsTests.Game().Play(WriteJobsTests.OpenPlanner.Concat(new[]
            { "click Individual training", "wait 4", "show training-assistant-window", "click Mentoring", "wait 6", "show training-assistant-window" }).ToArray());

        // Each page shows the pictures the game's template gave, with no drawn silhouette left in their place.
        foreach (var page in output.Split("#training-assistant-window")[1..])
            Assert.Contains(" picture person ", page);
        Assert.DoesNotContain("back #8C8F95", output);
    }
}
