/*
 * Rebuilds a team's mentoring groups by sending game events in timed steps, each step waiting for
 * the game to carry out the one before it. Write reads the team's training and current groups,
 * deletes the old groups by number unless asked to keep them, adds one empty group per wanted
 * group, reads the groups again and then fills the new ones one at a time through Fill. Fill
 * writes a player selection into the data system before it sends the players and name events. A
 * shared Busy flag blocks a second run until Finish clears it, and Compare checks the final groups
 * against the request. NativeBindings resolves native binding methods by field name and keeps
 * bound callbacks alive.
 */
using BepInEx.Logging;
using FM.GamePlugin;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Core;
using SI.Interop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant
{
    internal static class MentoringWriter
    {
        /// <summary>
        /// Set true when a run starts and cleared only in Finish, so while a run is under way every
        /// further call is answered at once with all false and "busy".
        /// </summary>
        public static bool Busy { get; private set; }

        /// <summary>
        /// Event ids sent through the interop subsystem: DeleteGroup takes a group number, AddGroup
        /// takes no data, and SetPlayers and SetName are sent to a group reference.
        /// </summary>
        private const uint DeleteGroup = 62;
        private const uint AddGroup = 63;
        private const uint SetPlayers = 64;
        private const uint SetName = 74;

        /// <summary>A mentoring group's number (Id field 1835493732).</summary>
        private const uint GroupNumberField = 1835493732;

        /// <summary>How long each step waits for the game to carry out the one before it.</summary>
        private const float Settle = 0.5f;

        /// <summary>
        /// Replaces the team's mentoring groups with the wanted ones.
        /// </summary>
        public static void Replace(TeamFacts team, IReadOnlyList<MentoringGroupWanted> wanted,
            Action<IReadOnlyList<bool>, string> done) => Write(team, wanted, false, done);

        /// <summary>
        /// Adds the wanted groups to the ones there are.
        /// </summary>
        public static void Add(TeamFacts team, IReadOnlyList<MentoringGroupWanted> wanted,
            Action<IReadOnlyList<bool>, string> done) => Write(team, wanted, true, done);

        /// <summary>
        /// When keepToday is true the existing groups stay and the new ones are picked out later by
        /// skipping that many groups. Whatever happens, done gets one bool per wanted group, in
        /// request order.
        /// </summary>
        private static void Write(TeamFacts team, IReadOnlyList<MentoringGroupWanted> wanted, bool keepToday,
            Action<IReadOnlyList<bool>, string> done)
        {
            // The only place Busy is cleared. With 3 groups wanted and 2 matching, the log reads
            // "2 of 3 as wanted".
            void Finish(IReadOnlyList<bool> made, string problem)
            {
                Busy = false;
                TrainingAssistantPlugin.Logger.LogInfo(
                    $"[Training] mentoring groups written for {team.Name}: {made.Count(m => m)} of {made.Count} as wanted{(problem == null ? "" : ", " + problem)}");
                done(made, problem);
            }

            // These early replies go straight to done, not through Finish, so Busy is left as it
            // was and nothing is logged.
            if (Busy || wanted.Count == 0)
            {
                done(wanted.Select(_ => false).ToList(), Busy ? "busy" : "nothing to create");
                return;
            }
            Busy = true;
            // Both values are asked for in one request, and read[0] and read[1] follow the order
            // of the pairs.
            GameData.AskAll(new[]
                {
                    (team.Reference, "TeamTraining"),
                    (team.Reference, "MentoringGroups"),
                },
                read =>
                {
                    var training = Reference(read[0]);
                    // Without a training reference there is nothing to send the delete and add
                    // events to.
                    if (training == null)
                    {
                        Finish(wanted.Select(_ => false).ToList(), "no team training");
                        return;
                    }
                    // Taken before any deletion, so that in add mode its count still tells how
                    // many old groups to skip.
                    var today = Groups(read[1]);

                    try
                    {
                        // Old ones go by number, highest first.
                        var old = keepToday
                            ? Enumerable.Empty<long>()
                            : today.Select(Number).Where(n => n > 0).OrderByDescending(n => n);
                        // Groups whose number is 0, meaning no number pair was found, are never
                        // deleted. For example, numbers 1, 2 and 3 are deleted as 3, 2, 1.
                        foreach (var number in old)
                            Interop().SendEvent(DeleteGroup, training,
                                TypedValue.Create(DynamicNumber.Create((int)number)));
                    }
                    catch (Exception e)
                    {
                        Finish(wanted.Select(_ => false).ToList(), e.GetType().Name + ": " + e.Message);
                        return;
                    }

                    // Every stage waits Settle (0.5 s) after sending its events before it starts
                    // the next one.
                    GameData.After(Settle, () =>
                    {
                        try
                        {
                            // One AddGroup event per wanted group. The groups come out empty and
                            // get their contents in Fill.
                            foreach (var unused in wanted)
                                Interop().SendEvent(AddGroup, training, NoData());
                        }
                        catch (Exception e)
                        {
                            Finish(wanted.Select(_ => false).ToList(), e.GetType().Name + ": " + e.Message);
                            return;
                        }
                        // The groups are read again only after another settle, so that the added
                        // groups can appear.
                        GameData.After(Settle, () => GameData.AskAll(
                            new[] { (team.Reference, "MentoringGroups") },
                            after =>
                            {
                                // Sorted by number, so skipping is by position. For example,
                                // existing groups 1 and 2 plus added groups 3, 4 and 5 give 3, 4
                                // and 5 in add mode, while replace mode skips nothing.
                                var made = Values(after[0])
                                    .OrderBy(v => Number(Reference(v))).Skip(keepToday ? today.Count : 0).ToList();
                                // If fewer groups came out than were wanted, only the first
                                // made.Count wanted groups are filled, and the rest are judged by
                                // Compare as they stand.
                                if (made.Count < wanted.Count)
                                    TrainingAssistantPlugin.Logger.LogWarning(
                                        $"[Training] mentoring: {made.Count} groups after adding {wanted.Count}");
                                int index = 0;
                                // Fill calls FillOne back when it is done, so the groups are
                                // filled strictly one after another. The index advances before
                                // each Fill starts.
                                void FillOne()
                                {
                                    // Stops at the shorter list. It then waits one settle and
                                    // reads the groups fresh, so Compare sees what the game kept,
                                    // and Finish is called with no problem.
                                    if (index >= wanted.Count || index >= made.Count)
                                    {
                                        GameData.After(Settle, () => GameRead.MentoringGroups(team, now =>
                                            Finish(Compare(wanted, now), null)));
                                        return;
                                    }
                                    int i = index++;
                                    Fill(made[i], wanted[i], FillOne);
                                }
                                FillOne();
                            }, 2f));
                    });
                }, 2f);
        }

        /// <summary>
        /// Fills one authored group. Selection first and the game's own events after it.
        /// </summary>
        private static void Fill(TypedValue group, MentoringGroupWanted wanted, Action done)
        {
            // Only the second item of each player pair is sent to the game. Compare matches on the
            // first item.
            var players = new Il2CppSystem.Collections.Generic.List<TypedValue>();
            foreach (var (_, player) in wanted.Players)
                players.Add(TypedValue.CreateCopyFrom(player));

            // The counter makes each held name distinct, for example MentorFill1 and then
            // MentorFill2, so watches from earlier fills are not reused.
            string held = "TrainingAssistant.MentorFill" + ++fills;
            string path = held + ".group.SelectedPlayers";
            // The group is held under that name, which gives the SelectedPlayers path a root to
            // resolve against.
            GameData.Hold(held + ".group", group, 10f);

            // Shared by the watch callback and the timeout. Whichever runs first sets it, and the
            // other then returns, so done is reached from only one of them.
            bool started = false;
            // Only the first answer of this watch starts the write. Later answers return at once.
            GameData.Watch(path, _ =>
            {
                if (started) return;
                started = true;
                // The write runs from a scheduled callback with no delay, not from inside the
                // watch callback itself.
                GameData.After(0f, () =>
                {
                    try
                    {
                        NativeBindings.Set(GameData.DataSystem, path,
                            TypedValue.Create(players));
                    }
                    catch (Exception e)
                    {
                        // When the selection cannot be written, the events are skipped, but done
                        // is still called so the next group goes on.
                        TrainingAssistantPlugin.Logger.LogWarning($"[Training] mentoring: {wanted.Name}'s players: {e.Message}");
                        done();
                        return;
                    }

                    // Only once that write has had time to settle.
                    GameData.After(Settle, () =>
                    {
                        try
                        {
                            // The players event is sent before the name event. A failure in either
                            // one is logged, and done is called regardless.
                            Interop().SendEvent(SetPlayers, Reference(group),
                                TypedValue.Create(players));
                            Interop().SendEvent(SetName, Reference(group),
                                TypedValue.Create(wanted.Name));
                        }
                        catch (Exception e)
                        {
                            TrainingAssistantPlugin.Logger.LogWarning($"[Training] mentoring: {wanted.Name}: {e.Message}");
                        }

                        done();
                    });
                });
            }, 4f);
            // A selection that never answers still lets the next group go on.
            GameData.After(4f, () =>
            {
                // Also fires at 4 s. If the watch has already answered, this does nothing.
                if (started) return;
                started = true;
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] mentoring: {wanted.Name}'s selection never answered");
                done();
            });
        }

        /// <summary>The non-null references in a list TypedValue, copied.</summary>
        private static List<TypedValue> Values(TypedValue list)
        {
            // Entries with a null reference are dropped, so positions in the result need not match
            // positions in the game's list.
            var il2cpp = GameData.AsList(list);
            var result = new List<TypedValue>();
            for (int i = 0; il2cpp != null && i < il2cpp.Count; i++)
                if (Reference(il2cpp[i]) != null) result.Add(TypedValue.CreateCopyFrom(il2cpp[i]));
            return result;
        }

        /// <summary>
        /// Whether the groups there are now are the wanted ones — the same names and the
        /// same players, in the order the request asked.
        /// </summary>
        public static IReadOnlyList<bool> Compare(IReadOnlyList<MentoringGroupWanted> wanted,
            IReadOnlyList<MentoringGroupFacts> inGame)
            => wanted.Select(w => inGame.Any(g => g.Name == w.Name &&
                g.PlayerIds.OrderBy(id => id).SequenceEqual(w.Players.Select(p => p.Person).OrderBy(id => id)))).ToList();

        /// <summary>The InteropReference inside a TypedValue, or null.</summary>
        private static InteropReference Reference(TypedValue value)
            => value == null || value.IsNull
                ? null
                : value.Get()?.TryCast<InteropReference>();

        /// <summary>
        /// Like Values, but keeps the references themselves without copying. Write uses them only
        /// for their count and their numbers.
        /// </summary>
        private static List<InteropReference> Groups(TypedValue list)
        {
            var il2cpp = GameData.AsList(list);
            var result = new List<InteropReference>();
            for (int i = 0; il2cpp != null && i < il2cpp.Count; i++)
            {
                var group = Reference(il2cpp[i]);
                if (group != null) result.Add(group);
            }
            return result;
        }

        // The group's number is the value of the pair with the group number field's id.
        private static long Number(InteropReference group)
        {
            // Gives 0 when m_id is null or has no pair with that id, and Write treats 0 as having
            // no number.
            var pairs = group.m_id;
            for (int i = 0; pairs != null && i < pairs.Count; i++)
                if (pairs[i].ID == GroupNumberField) return pairs[i].Value;
            return 0;
        }

        /// <summary>An empty TypedValue.</summary>
        private static TypedValue NoData() => TypedValue.Create(NullReference.Instance);

        /// <summary>
        /// The subsystem is looked up again on every call, not kept.
        /// </summary>
        private static GameInteropSubsystem Interop() => GameSubsystems.Get<GameInteropSubsystem>();

        /// <summary>Distinct held names.</summary>
        private static int fills;
    }

    /// <summary>Reads and writes InteropReference.TypedValue through this build's native bindings.</summary>
    internal static partial class NativeBindings
    {
        /// <summary>
        /// Maps a Bindings field name to its method pointer and is filled on first use.
        /// </summary>
        private static readonly Dictionary<string, nint> methods = new();

        /// <summary>
        /// The reflection lookup runs once per name. A field that Bindings lacks throws
        /// MissingFieldException and is not cached.
        /// </summary>
        private static nint Method(string field) => methods.TryGetValue(field, out var cached)
            ? cached
            : methods[field] = (nint)(typeof(Bindings).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                                      ?? throw new MissingFieldException(nameof(Bindings), field)).GetValue(null)!;

        /// <summary>
        /// Stops holding a native callback after its last use returned.
        /// </summary>
        public static void Forget(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase callback)
            => keepAlive.Remove(callback);

        // Every bound callback, kept alive while it is bound.
        private static readonly HashSet<Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase> keepAlive = new(ReferenceEqualityComparer.Instance);

        // Whether Bind takes an owner too, told by which native method the loaded Bindings has.
        private static readonly bool bindTakesOwner = typeof(Bindings).GetField(
            "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) is null;

        /// <summary>
        /// The callback goes into keepAlive before the native call and stays there until Forget is
        /// called. The native method name is chosen by bindTakesOwner.
        /// </summary>
        public static ulong Bind(Bindings bindings, ulong root, string relativePath, Bindings.ValueChangedCallback callback)
        {
            keepAlive.Add(callback);
            return Invoke(bindTakesOwner
                    ? "NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0"
                    : "NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
                bindings, root, relativePath, Il2CppInterop.Runtime.IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
        }

        /// <summary>
        /// The same as the rooted Bind, but it passes null as the root and resolves the whole path
        /// from there.
        /// </summary>
        public static ulong Bind(Bindings bindings, string path, Bindings.ValueChangedCallback callback)
        {
            keepAlive.Add(callback);
            return Invoke(bindTakesOwner
                    ? "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0"
                    : "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
                bindings, null, path, Il2CppInterop.Runtime.IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
        }

        /// <summary>
        /// Writes a value at a path and holds the node there until it is removed; gives the node's key.
        /// </summary>
        public static unsafe ulong Set(Bindings bindings, string path, TypedValue value)
        {
            fixed (char* chars = path)
            {
                var span = new Chars { Start = chars, Length = path.Length };
                void** args = stackalloc void*[] { &span, (void*)Il2CppInterop.Runtime.IL2CPP.Il2CppObjectBaseToPtrNotNull(value) };
                return Call("NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0", bindings, args);
            }
        }

        /// <summary>
        /// Calls a Bind method with the root's key and the path by address, a null owner where the
        /// method takes one, and the callback. Without a root the path starts at the top of the tree.
        /// </summary>
        private static unsafe ulong Invoke(string field, Bindings bindings, ulong? root, string path, nint callback)
        {
            fixed (char* chars = path)
            {
                var span = new Chars { Start = chars, Length = path.Length };
                ulong key = root ?? 0;
                void** args = stackalloc void*[4];
                int count = 0;
                if (root != null) args[count++] = &key;
                args[count++] = &span;
                if (bindTakesOwner) args[count++] = null;
                args[count] = (void*)callback;
                return Call(field, bindings, args);
            }
        }

        /// <summary>
        /// Runs the binding method that the field points at on the bindings and unboxes the key it gives.
        /// </summary>
        private static unsafe ulong Call(string field, Bindings bindings, void** args)
        {
            nint thrown = 0;
            var result = Il2CppInterop.Runtime.IL2CPP.il2cpp_runtime_invoke(Method(field),
                Il2CppInterop.Runtime.IL2CPP.Il2CppObjectBaseToPtrNotNull(bindings), args, ref thrown);
            if (thrown != 0)
                throw new InvalidOperationException($"{field} failed in the game");
            return *(ulong*)Il2CppInterop.Runtime.IL2CPP.il2cpp_object_unbox(result);
        }

        /// <summary>A ReadOnlySpan of chars as the native side lays it out.</summary>
        private unsafe struct Chars
        {
            public char* Start;
            public int Length;
        }
    }

    /// <summary>Where one build keeps a stored person's values.</summary>
    internal sealed class PersonBuild
    {
        public readonly string Name;
        public readonly long PersonsRva;
        public readonly int PersonBase, CpOffset, PersonalityOffset, DeterminationOffset;

        /// <summary>
        /// Stores each value exactly as given, with no checks.
        /// </summary>
        public PersonBuild(string name, long personsRva, int personBase,
            int cpOffset, int personalityOffset, int determinationOffset)
        {
            Name = name;
            PersonsRva = personsRva;
            PersonBase = personBase;
            CpOffset = cpOffset;
            PersonalityOffset = personalityOffset;
            DeterminationOffset = determinationOffset;
        }
    }

    /// <summary>One player's value at each address.</summary>
    internal record PersonValues(int Cp, HiddenPersonality Personality, int Determination);
}
