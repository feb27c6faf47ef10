// Stand-in for the game's plug-in layer (FM.GamePlugin): its date value and its event bridge. The
// bridge records every event sent, in order, for a runner or test to read; carrying the events out
// on the data tree comes with the full data tree.
using System.Runtime.CompilerServices;
using SI.Core;
using SI.Interop;

namespace FM.GamePlugin
{
    // A date packed in one number: the year from bit 17 and the day of the year from bit 8.
    public struct GameDate
    {
        readonly uint value;

        public override string ToString() => value.ToString();
    }

    public class GameInteropSubsystem : Il2CppSystem.Object
    {
        readonly List<(uint Event, InteropReference Target, TypedValue Data)> sent = new();

        public IReadOnlyList<(uint Event, InteropReference Target, TypedValue Data)> Sent => sent;

        // Never inlined, so a Harmony prefix on it runs for every caller, as on the game's own method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendEvent(uint eventId, InteropReference target, TypedValue data) => sent.Add((eventId, target, data));
    }
}

namespace FM.GamePlugin.CustomScraper
{
    public static class ScraperOverrides { }
}
