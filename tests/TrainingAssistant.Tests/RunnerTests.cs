using Run;

namespace TrainingAssistant.Tests;

// The runner's host on the sample world, driven as the README's walk-through drives it.
public class RunnerTests
{
    static string SampleWorld => Path.Combine(AppContext.BaseDirectory, "world.json");

    [Fact]
    public void TheSampleWorldWalkThroughPlacesTheButtonOpensThePlanClosesOnEscapeAndPlacesTheWeekCard()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        Runner started;
        try { started = new Runner(SampleWorld, Directory.CreateTempSubdirectory("runner").FullName); }
        finally { Console.SetOut(console); }
        using var runner = started;
        Assert.Contains("[Training] 1.0.2 loaded", log.ToString());

        runner.Do("screen calendar");
        runner.Do("wait 2");
        var row = runner.Do("show MonthSelector").Split('\n');
        var button = Array.FindIndex(row, line => line.Contains("#training-assistant-button"));
        Assert.True(button > Array.FindIndex(row, line => line.Contains("#MonthDropdown")), string.Join('\n', row));
        // Painted gold by the game's primary-button class, as the world's skin gives it.
        Assert.Contains("gradient #B8962E-#8C6F1C", row[button + 1]);

        Assert.StartsWith("clicked VisualElement #training-assistant-button", runner.Do("click training-assistant-button"));
        runner.Do("wait 3");
        var window = runner.Do("show training-assistant-window");
        Assert.Contains("\"SEASON 2026/27\"", window);
        Assert.Contains("\"4-2-3-1 Gegenpress\"", window);
        Assert.Contains("\"Under 19s\"", window);
        // The window's own gold is the one the plug-in read off the game's classes.
        Assert.Contains("back #B8962E", window);

        runner.Do("key escape");
        Assert.Equal("no shown element \"training-assistant-window\"", runner.Do("show training-assistant-window"));

        runner.Do("screen message");
        runner.Do("wait 2");
        var grid = runner.Do("show MessageLayout").Split('\n');
        // The card stands right of the last tile, its top and height the tile's.
        Assert.Contains(grid, line => line.StartsWith("  VisualElement .layout-tile-default [1032,672 360x182]"));
        Assert.Contains(grid, line => line.StartsWith("  VisualElement #training-assistant-card") && line.Contains("[1392,672 464x182]"));
    }
}
