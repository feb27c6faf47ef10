using Run;

namespace TrainingAssistant.Tests;

// The runner's host on the sample world, driven as the README's walk-through drives it.
public class RunnerTests
{
    static string SampleWorld => Path.Combine(AppContext.BaseDirectory, "world.json");

    static (Runner Runner, StringWriter Log) Start()
    {
        var log = new StringWriter();
        var before = Console.Out;
        Console.SetOut(log);
        try { return (new Runner(SampleWorld, Directory.CreateTempSubdirectory("runner").FullName), log); }
        finally { Console.SetOut(before); }
    }

    [Fact]
    public void AnUnknownCommandOrAMissingElementGetsOneLineAndTheRunnerGoesOn()
    {
        var (runner, _) = Start();

        Assert.Equal("unknown command: jump", runner.Do("jump high"));
        Assert.Equal("no shown element \"Nowhere\"", runner.Do("click Nowhere"));
        Assert.Equal("no screen attic", runner.Do("screen attic"));
        Assert.StartsWith("frame ", runner.Do("frames 2"));
        Assert.False(runner.Quit);
    }

    [Fact]
    public void OneRecordStandsAtEveryPathThatNamesIt()
    {
        var (runner, _) = Start();

        Assert.Equal("FC Alvorada", runner.Do("data Human.Team.Name"));
        Assert.Equal("FC Alvorada", runner.Do("data Human.Club.TrainingTeams.0.Club.TrainingTeams.0.Name"));
        Assert.Equal("today is 2026-08-10", runner.Do("day 2026-08-10"));
        Assert.Equal("265608704", runner.Do("data Game.CurrentGameDay"));
    }
}
