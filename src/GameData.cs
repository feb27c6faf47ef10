/*
 * Wraps the game's bindable data system for the rest of the plugin. Watches and requests register
 * native callbacks that copy each value before passing it on, and each binding goes into a list
 * with an expiry time. Tick must run once per frame, and it is the only place those lists are
 * drained: it fires due timers, unbinds expired watches, forgets their callbacks a few seconds
 * later and removes timed nodes. After, Settle and When build polling on the same timer list, and
 * the remaining helpers turn records, lists, numbers and flags into plain values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Bindable.Reference.Core;
using SI.Core;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace TrainingAssistant
{
    /// <summary>
    /// The game's live data, read through the bindable tree.
    /// The bindings hold their native memory until removed, so every watch is tracked and
    /// freed in <see cref="Tick"/>, and every value is copied before it is handed on,
    /// because what the callback delivers is released the moment it returns.
    /// </summary>
    internal static class GameData
    {
        public const string Own = "TrainingAssistant.";

        /// <summary>
        /// Upper bound on watches unbound and on timed nodes removed per Tick, so a large batch of
        /// expiries is spread over several frames instead of all landing in one.
        /// </summary>
        private const int MostLetGoInFrame = 80;
        private const float ForgetAfter = 5f;
        /// <summary>
        /// Minimum frame count WaitedLongEnough requires on top of its seconds, so a few long
        /// frames cannot satisfy it by time alone.
        /// </summary>
        public const int PatienceFrames = 30;

        /// <summary>
        /// Looked up on every use rather than stored; the code below either null-checks it or
        /// asserts it with !.
        /// </summary>
        public static BindingSubsystem? DataSystem => GameSubsystems.Get<BindingSubsystem>();


        /// <summary>
        /// Every live binding with its callback and the unscaled time after which Tick unbinds it;
        /// Unwatch expires an entry by setting that time to zero.
        /// </summary>
        static readonly List<(Key Key, ValueChangedCallback Callback, float Until)> watches = new();

        /// <summary>Nodes to release once their time has passed.</summary>
        static readonly List<(Key Key, float Until)> timedNodes = new();
        /// <summary>
        /// Pending actions for After, each with the unscaled time it becomes due.
        /// </summary>
        static readonly List<(float At, Action Act)> timers = new();

        /// <summary>
        /// Cache for FieldName, including ids that fell back to their number, so each id is looked
        /// up once.
        /// </summary>
        static readonly Dictionary<uint, string> fieldNames = new();

        /// <summary>
        /// Callbacks of watches that have been unbound, forgotten only once
        /// <see cref="ForgetAfter"/> seconds have passed.
        /// </summary>
        static readonly Queue<(float At, ValueChangedCallback Callback)> toForget = new();


        /// <summary>
        /// Once every frame: due timers, expired watches, callbacks to forget and
        /// nodes whose time is up.
        /// </summary>
        public static void Tick()
        {
            // Unscaled time, so pausing or slowing the game does not stretch any deadline.
            var now = Time.unscaledTime;

            if (timers.Count > 0)
            {
                List<Action>? due = null;
                // Walks backwards so RemoveAt does not shift entries still to be checked; due
                // therefore fills newest first.
                for (int i = timers.Count - 1; i >= 0; i--)
                {
                    if (now >= timers[i].At)
                    {
                        (due ??= new List<Action>()).Add(timers[i].Act);
                        timers.RemoveAt(i);
                    }
                }
                // What was asked for a time is asked in the order it was asked in.
                for (int i = (due?.Count ?? 0) - 1; i >= 0; i--)
                {
                    // A failing action is logged and the rest still run; anything these actions
                    // add through After goes into timers and waits for a later Tick.
                    try { due![i](); }
                    catch (Exception e)
                    {
                        TrainingAssistantPlugin.Logger.LogWarning(
                            $"[Training] {e.GetType().Name}: {e.Message}");
                    }
                }
            }

            // Expired watches are unbound, at most MostLetGoInFrame in a frame; the rest
            // are taken up again next frame.
            int down = 0;
            for (int i = watches.Count - 1; i >= 0 && down < MostLetGoInFrame; i--)
            {
                var (key, callback, until) = watches[i];
                // Strictly after the deadline: a watch whose Until equals now survives this frame.
                if (now <= until)
                    continue;
                down++;
                // Removed before unbinding, so a watch whose unbind throws is dropped rather than
                // retried.
                watches.RemoveAt(i);
                try
                {
                    var unbind = key;
                    var system = DataSystem;
                    if (system == null)
                        continue;
                    system.Unbind(ref unbind, callback);
                    // The callback is not forgotten at once but queued with a later time.
                    toForget.Enqueue((now + ForgetAfter, callback));
                }
                catch { /* already gone */ }
            }
            // Checking the front is enough: entries are queued at now plus a fixed delay, and now
            // only grows, so their times never decrease.
            while (toForget.Count > 0 && toForget.Peek().At <= now)
                NativeBindings.Forget(toForget.Dequeue().Callback);

            // Timed nodes are released from the front only, up to the cap; an entry not yet due
            // stops the run, and entries behind it wait even if their own time has passed.
            int gone = 0;
            while (gone < timedNodes.Count
                   && gone < MostLetGoInFrame
                   && now > timedNodes[gone].Until)
                Release(timedNodes[gone++].Key.m_key);
            // Removed in one call after the loop, instead of shifting the list for each release.
            if (gone > 0)
                timedNodes.RemoveRange(0, gone);

        }


        /// <summary>
        /// Watch a live node. The callback is always handed a copy; the one it receives is
        /// released as it returns.
        /// </summary>
        public static ValueChangedCallback Watch(string path, Action<TypedValue> onValue, float seconds = 4f)
        {
            var callback = Copying(path, onValue);
            // The key Bind returns is what Tick later passes to Unbind; the returned callback is
            // the handle Unwatch matches by reference.
            watches.Add((new Key(NativeBindings.Bind(DataSystem!, path, callback)), callback,
                         Time.unscaledTime + seconds));
            return callback;
        }

        /// <summary>Watch a path relative to the given root node.</summary>
        public static ValueChangedCallback WatchUnder(ulong root, string relativePath, Action<TypedValue> onValue, float seconds = 4f)
        {
            var callback = Copying(relativePath, onValue);
            // Same as Watch, with the path resolved from the root node id.
            watches.Add((new Key(NativeBindings.Bind(DataSystem!, root, relativePath, callback)), callback,
                         Time.unscaledTime + seconds));
            return callback;
        }

        static GameObject askOwner;

        static GameObject AskOwner
        {
            get
            {
                // Unity's == also reports a destroyed object as null, so a lost owner is
                // recreated.
                if (askOwner == null)
                {
                    // Never destroyed: it owns every request made by AskAll.
                    askOwner = new GameObject("TrainingAssistant.Ask");
                    UnityEngine.Object.DontDestroyOnLoad(askOwner);
                }
                return askOwner;
            }
        }

        /// <summary>
        /// Read several paths, each relative to its owner, and hand over all results once
        /// every one has arrived or <paramref name="cap"/> seconds have passed.
        /// </summary>
        public static void AskAll(IReadOnlyList<(TypedValue Owner, string Path)> asks,
                                  Action<TypedValue?[]> then, float cap = 2.0f)
        {
            // One slot per ask; a slot stays null until its value arrives or the final direct read
            // fills it, and then receives the array with nulls left where nothing came.
            var values = new TypedValue?[asks.Count];
            int arrived = 0;
            var start = Time.unscaledTime;
            var keys = new Key[asks.Count];

            for (int i = 0; i < asks.Count; i++)
            {
                int at = i;
                var callback = Copying(asks[i].Path, v =>
                {
                    // arrived counts slots, not deliveries: a second value for the same slot
                    // replaces the first without counting again.
                    if (values[at] == null) arrived++;
                    values[at] = v;
                });
                try
                {
                    // The owner keeps what the request made alive.
                    keys[i] = DataSystem!.Request(asks[i].Owner, asks[i].Path, AskOwner, callback);
                }
                catch (Exception e)
                {
                    TrainingAssistantPlugin.Logger.LogWarning(
                        $"[Training] ask {asks[i].Path}: {e.GetType().Name}: {e.Message}");
                    // A failed request leaves its slot null and its key default, so arrived never
                    // reaches the total and the wait runs to the cap.
                    continue;
                }
                // The watch outlives the cap by half a second and the node by one and a half, so
                // the final direct read can still find the node. Example: start 10 and cap 2 give
                // unbind after 12.5 and removal after 13.5.
                watches.Add((keys[i], callback, start + cap + 0.5f));
                timedNodes.Add((keys[i], start + cap + 1.5f));
            }

            // Polled every tenth of a second through the timer list, so nothing happens unless
            // Tick runs.
            After(0.1f, Check);

            void Check()
            {
                // Keeps polling while any slot is missing and the cap has not passed.
                if (arrived < asks.Count && Time.unscaledTime - start < cap)
                {
                    After(0.1f, Check);
                    return;
                }
                // Whatever has not arrived is read directly once.
                for (int i = 0; i < asks.Count; i++)
                {
                    if (values[i] != null) continue;
                    try
                    {
                        var node = keys[i];
                        // A null or null-valued read leaves the slot null, and an exception is
                        // swallowed the same way.
                        var v = DataSystem!.Get(ref node);
                        if (v != null && !v.IsNull)
                            values[i] = TypedValue.CreateCopyFrom(v);
                    }
                    catch { }
                }
                // then runs exactly once, from Tick, even when every slot is still null.
                then(values);
            }
        }

        /// <summary>
        /// Wraps onValue in a native callback that skips null values, hands over a copy made before
        /// the delivered value is released, and logs exceptions with the path so they do not escape
        /// into the game.
        /// </summary>
        static ValueChangedCallback Copying(string path, Action<TypedValue> onValue) =>
            (ValueChangedCallback)new Action<Key, TypedValue>((_, value) =>
            {
                try
                {
                    if (value != null && !value.IsNull)
                        onValue(TypedValue.CreateCopyFrom(value));
                }
                catch (Exception e)
                {
                    TrainingAssistantPlugin.Logger.LogWarning(
                        $"[Training] {path}: {e.GetType().Name}: {e.Message}");
                }
            });

        public static void Unwatch(ValueChangedCallback watch)
        {
            // Does not unbind directly: a zero deadline lets the next Tick unbind it under the
            // per-frame cap. Entries are compared by reference, and every entry with this callback
            // is expired.
            for (int i = 0; i < watches.Count; i++)
                if ((object)watches[i].Callback == watch)
                    watches[i] = (watches[i].Key, watches[i].Callback, 0);
        }

        public static void Unwatch(HashSet<object> many)
        {
            // Form of Unwatch for many callbacks at once, with one hash lookup per watch.
            for (int i = 0; i < watches.Count; i++)
                if (many.Contains(watches[i].Callback))
                    watches[i] = (watches[i].Key, watches[i].Callback, 0);
        }


        /// <summary>
        /// Write a value at a path; with a positive time the node is released once that
        /// time has passed.
        /// </summary>
        public static ulong Hold(string path, TypedValue value, float seconds = 0f)
        {
            // Set writes the value and returns the node's key, which the caller can pass to
            // Release.
            var key = new Key(NativeBindings.Set(DataSystem!, path, value));
            // With zero or negative seconds the node stays until Release is called with the
            // returned id.
            if (seconds > 0)
                timedNodes.Add((key, Time.unscaledTime + seconds));
            return key.m_key;
        }

        public static void Release(ulong node)
        {
            try
            {
                var key = new Key(node);
                // Any exception from Remove is swallowed, and without a data system nothing is
                // removed.
                DataSystem?.Remove(ref key);
            }
            catch { }
        }


        /// <summary>
        /// Runs on the first Tick at or after that time; After(0f, ...) means the next Tick that
        /// checks timers.
        /// </summary>
        public static void After(float seconds, Action act) =>
            timers.Add((Time.unscaledTime + seconds, act));

        /// <summary>
        /// True once both the given seconds and <see cref="PatienceFrames"/> frames have
        /// passed since the start.
        /// </summary>
        public static bool WaitedLongEnough(float startedAt, int startedFrame, float seconds) =>
            Time.unscaledTime - startedAt > seconds && Time.frameCount - startedFrame > PatienceFrames;

        /// <summary>
        /// Checked every frame; goes on once the count reaches the total, has not changed
        /// for <paramref name="quiet"/> seconds, or <paramref name="cap"/> seconds have passed.
        /// </summary>
        public static void Settle(Func<int> arrived, int total,
                                  float quiet, float cap, Action then)
        {
            // lastChange starts at the call, so quiet is measured from then until the first
            // change.
            float start = Time.unscaledTime, lastChange = start;
            // -1 makes the first reading count as a change, unless arrived itself returns -1.
            int last = -1;

            After(0f, Check);

            void Check()
            {
                int now;
                // A throwing counter repeats the last reading, which counts as no change and lets
                // the quiet timer run on.
                try { now = arrived(); } catch { now = last; }
                var t = Time.unscaledTime;

                if (now != last) { last = now; lastChange = t; }

                // Example: total 10, quiet 1, cap 5; if the count stops at 7 at t=2, then runs at
                // t=3.
                if (now >= total || t - lastChange >= quiet || t - start >= cap)
                    then();
                else
                    After(0f, Check);
            }
        }

        /// <summary>
        /// Checked every frame until it passes or the clock runs out.
        /// </summary>
        public static void When(Func<bool> ready, float timeoutSeconds, Action then)
        {
            float giveUpAt = Time.unscaledTime + timeoutSeconds;

            After(0f, Check);

            void Check()
            {
                bool ok;
                // An exception counts as not ready.
                try { ok = ready(); } catch { ok = false; }

                // then also runs on timeout, so it has to check for itself whether the condition
                // held.
                if (ok || Time.unscaledTime >= giveUpAt)
                    then();
                else
                    After(0f, Check);
            }
        }


        public static string FieldName(uint id)
        {
            if (fieldNames.TryGetValue(id, out var name)) return name;
            // Asks the game's property identifier set; a failure leaves name null.
            try { name = IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>.Instance.GetInfo
                   (new PropertyID(id))?.Name; }
            catch { }
            // Ids with no name are cached as their decimal text, so 1234 becomes "1234".
            return fieldNames[id] = string.IsNullOrEmpty(name) ? id.ToString() : name;
        }

        public static TypedValue? Field(Record? record, string name)
        {
            if (record == null) return null;
            // Linear scan that names each key; the first case-insensitive match wins.
            foreach (var kvp in record)
                if (string.Equals(FieldName(kvp.Key), name, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            return null;
        }

        /// <summary>
        /// Null, IsNull or a value of another type all give null.
        /// </summary>
        public static Record? AsRecord(TypedValue? value) =>
            value == null || value.IsNull ? null : value.Get()?.TryCast<Record>();

        /// <summary>The value's elements, where it is a list; null where it is not.</summary>
        public static Il2CppSystem.Collections.Generic.List<TypedValue>? AsList(TypedValue? value) =>
            value == null || value.IsNull ? null : value.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();

        public static IEnumerable<Record?> Records(TypedValue? list)
        {
            var items = AsList(list);
            // Elements that are not records are skipped, so positions in the result can differ
            // from positions in the list.
            for (int i = 0; items != null && i < items.Count; i++)
                if (AsRecord(items[i]) is { } r) yield return r;
        }

        public static long? Number(TypedValue? value)
        {
            if (value == null || value.IsNull) return null;
            // Parses the text form, so only whole numbers pass: "42" gives 42, "1.5" gives null.
            return long.TryParse(value.AsString() ?? "", out var n) ? n : null;
        }

        /// <summary>A number with its decimal places: 0.9, 1.15, 4.00.</summary>
        public static double? Decimal(TypedValue? value)
        {
            if (value == null || value.IsNull) return null;
            // Commas become dots before an invariant-culture parse, so "1,15" and "1.15" both give
            // 1.15.
            return double.TryParse((value.AsString() ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        }

        /// <summary>
        /// A flag reads as the string "True".
        /// </summary>
        public static bool IsTrue(TypedValue? value) => value?.AsString() == "True";

        /// <summary>
        /// Descend into a value by a dotted path of field names and list indices: "Name", "12",
        /// "PlayerField.Value". Names match without case.
        /// </summary>
        public static TypedValue? Navigate(TypedValue? value, string selector)
        {
            if (string.IsNullOrEmpty(selector)) return value;
            foreach (var step in selector.Split('.'))
            {
                var obj = value == null || value.IsNull ? null : value.Get();
                var list = obj?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                // Inside a list the step must be an index in range; a name there gives null.
                if (list != null)
                {
                    if (!int.TryParse(step, out int i) || i < 0 || i >= list.Count) return null;
                    value = list[i];
                }
                else
                    value = Field(obj?.TryCast<Record>(), step);
                // A missing field or element stops the descent. Example: "Players.2.Name" reads
                // field Players, then its element 2, then that element's Name.
                if (value == null) return null;
            }
            return value;
        }
    }
}
