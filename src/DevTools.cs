/*
 * Holds switched-off developer counters: every property returns false and every method does
 * nothing, so calls to them have no effect on state or timing.
 */
namespace TrainingAssistant;

/// <summary>
/// Developer counters, switched off in this build: every hook is an empty stub, so the calls
/// placed through the poll and the window cost nothing.
/// </summary>
internal static class DevTools
{
    public static bool Enabled => false;

    /// <summary>Whether a measurement is in hand; never in this build.</summary>
    public static bool Measuring => false;

    public static void MeasuredStep()
    {
    }

    /// <summary>
    /// The name and start value are accepted and then dropped without being recorded.
    /// </summary>
    public static void Note(string name, long started)
    {
    }

    public static void Tick()
    {
    }
}
