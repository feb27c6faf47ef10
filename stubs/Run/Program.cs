// The runner's start: `dotnet run --project stubs/Run -- <world.json> [<folder>] [<plug-in dll>]`.
// Reads commands from standard input, one a line, and prints their answers; the plug-in's log lines
// print as they come.
using Run;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Run -- <world.json> [<folder>] [<plug-in dll>]");
    return 2;
}
var runner = new Runner(args[0], args.ElementAtOrDefault(1), args.ElementAtOrDefault(2));
for (string line; !runner.Quit && (line = Console.ReadLine()) != null;)
    if (runner.Do(line) is { Length: > 0 } answer) Console.WriteLine(answer);
return 0;
