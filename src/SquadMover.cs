/*
 * Moves players into the first team by sending one change-squad event per player. MoveAll first
 * asks GameRead.SquadContext for the club, the human, the team list and the assistant. Only when
 * that context comes back non-null does it run Build and then Send for each player, and it reports
 * through done. Build packs the fixed context and one player number into two parts: an action
 * reference of three id pairs, and a record payload keyed by four-byte field codes.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using FM.GamePlugin;
using FM.UI;
using SI.Core;
using SI.Interop;

namespace TrainingAssistant;

// Moves players into the first team by sending the game's change-squad action, one event per player.
internal static class SquadMover
{
    // The move event's kind and the action's change-squad id.
    private const uint MoveEvent = 44;
    private const int ChangeClubSquad = 0x5A676A67;
    private const uint KindField = 0x31313020, GuidField = 0x47756964, ActionField = 0x61636964, NumberField = 0x64726566,
        NpcField = 0x4E504361, ChoiceField = 0x63737373, ClubField = 0x43636C75, SquadsField = 0x736C6973,
        HumanField = 0x4868756D, ListField = 0x6472654C, TeamTypeField = 0x54747970;
    /// <summary>
    /// These two values are sent as plain numbers through Number, unlike the ids, which Numbered
    /// wraps in a one-field record.
    /// </summary>
    private const int SeniorChoice = 12, SeniorTeamType = 0;

    // The move's fixed inputs: everything but the player numbers.
    public record Context(int Guid, long Human, long Club, IReadOnlyList<long> Teams, long Assistant);

    /// <summary>
    /// The player number appears twice in the payload: under NumberField, and as the single element
    /// of the list under ListField.
    /// </summary>
    public static (InteropReference action, TypedValue payload) Build(Context context, long player)
    {
        Il2CppSystem.Collections.Generic.List<InteropReference.Pair> ids = new();
        ids.Add(new(KindField, 1));
        ids.Add(new(GuidField, context.Guid));
        ids.Add(new(ActionField, ChangeClubSquad));
        Il2CppSystem.Collections.Generic.List<TypedValue> numbers = new();
        numbers.Add(Numbered(player));
        Record details = new();
        details[NpcField] = Numbered(context.Assistant);
        details[ChoiceField] = Number(SeniorChoice);
        details[ClubField] = Numbered(context.Club);
        // The team list travels as raw bytes from Squads, wrapped in a SmallMessage.
        details[SquadsField] = TypedValue.Create(new SmallMessage(Squads(context.Teams)));
        details[HumanField] = Numbered(context.Human);
        details[NumberField] = Numbered(player);
        details[ListField] = TypedValue.Create(numbers);
        details[TeamTypeField] = Number(SeniorTeamType);
        return (new ActionReference(ids), TypedValue.Create(details));
    }

    public static void Send(InteropReference action, TypedValue payload) =>
        GameSubsystems.Get<GameInteropSubsystem>().SendEvent(MoveEvent, action, payload);

    // Moves every player in turn. Done reports whether the squad context was resolved; an empty list
    // sends nothing and succeeds.
    public static void MoveAll(IReadOnlyList<long> players, Action<bool> done)
    {
        // Returns before the squad context is requested, so an empty list never touches the game.
        if (players.Count == 0)
        {
            done(true);
            return;
        }
        // The squad context arrives through a callback, so done runs whenever that answers, not
        // before MoveAll returns.
        GameRead.SquadContext(context =>
        {
            if (context == null)
            {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] squad move: the club, the human or the first team's assistant did not answer; nothing sent");
                done(false);
                return;
            }
            // No result is checked for each send. Every player is sent in list order, and
            // done(true) reports only that the context resolved.
            foreach (long player in players)
            {
                (InteropReference action, TypedValue payload) sent = Build(context, player);
                Send(sent.action, sent.payload);
            }
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] squad move: {players.Count} sent to the first team ({string.Join(", ", players)})");
            done(true);
        });
    }

    // The count, then per team a kind byte, an option byte and the team number's low three bytes as an int.
    public static byte[] Squads(IReadOnlyList<long> teams)
    {
        // Starts with the count as four bytes in BitConverter's machine byte order. Two teams give
        // 4 + 2 × 6 = 16 bytes.
        List<byte> squads = new(BitConverter.GetBytes(teams.Count));
        foreach (long team in teams)
        {
            squads.Add(0);
            squads.Add(0);
            // The mask keeps the low 24 bits, so the written int's top byte is always zero. A team
            // number of 16777217 is written as 1.
            squads.AddRange(BitConverter.GetBytes((int)(team & 0xFFFFFF)));
        }
        return squads.ToArray();
    }

    static TypedValue Number(int value) => TypedValue.Create(DynamicNumber.Create(value));
    /// <summary>
    /// The cast to int drops the high bits of any number beyond int range.
    /// </summary>
    static TypedValue Numbered(long number) { Record boxed = new(); boxed[NumberField] = Number((int)number); return TypedValue.Create(boxed); }
}
