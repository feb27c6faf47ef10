/*
 * Logs each panel the game opens and each event it sends while turned on. Start puts prefixes on
 * PanelManager.Open and GameInteropSubsystem.SendEvent under one Harmony id. Stop removes both
 * prefixes with a single UnpatchID. Describe and Reference turn the values passed to those
 * prefixes into short text, and Describe calls itself to handle lists and records.
 */
using BepInEx.Logging;
using FM.GamePlugin;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using SI.Interop;

namespace TrainingAssistant;

/// <summary>
/// Dev notes: one line per panel the game opens and one per event on the wire, with every value
/// it carries in a short form. The game names no id and plans no panel in any file this mod can
/// read, so this is how its calendar and screens are learned rather than guessed at.
/// </summary>
internal static class DevRecorder
{
    /// <summary>
    /// Stops a second Start from patching the same methods again. Stop clears it.
    /// </summary>
    private static bool on;

    public static void Start()
    {
        if (on)
        {
            return;
        }

        on = true;
        Harmony.CreateAndPatchAll(typeof(PanelHook), "TrainingAssistant.dev");
        Harmony.CreateAndPatchAll(typeof(EventHook), "TrainingAssistant.dev");
        TrainingAssistantPlugin.Logger.LogInfo("[Training] dev recorder on");
    }

    public static void Stop()
    {
        Harmony.UnpatchID("TrainingAssistant.dev");
        on = false;
        TrainingAssistantPlugin.Logger.LogInfo("[Training] dev recorder off");
    }

    /// <summary>A value's contents in a short form: type names and wire ids, byte strings in hex.</summary>
    public static string Describe(TypedValue? value)
    {
        if (value == null)
        {
            return "null";
        }

        // "null" means no value object was passed at all, while "(empty)" means a value object
        // that holds nothing.
        if (value.IsNull)
        {
            return "(empty)";
        }

        var got = value.Get();
        if (got?.TryCast<InteropReference>() is { } reference)
        {
            return Reference(reference);
        }

        if (GameData.AsList(value) is { } list)
        {
            var text = "[";
            for (var index = 0; index < list.Count; index++)
            {
                // List items are wrapped by TypedValue.CreateCopyFrom so they can be described
                // like any other value.
                text += " " + Describe(TypedValue.CreateCopyFrom(list[index]));
            }

            return text + " ]";
        }

        if (got?.TryCast<Record>() is { } record)
        {
            var text = "{";
            foreach (var pair in record)
            {
                text += $" {pair.Key}={Describe(pair.Value)}";
            }

            return text + " }";
        }

        if (got?.TryCast<SmallMessage>() is { } message)
        {
            var bytes = message.GetBuffer();
            // The dashes are stripped from BitConverter's output, so bytes 0x0A, 0xFF print as
            // "SmallMessage:0AFF".
            return "SmallMessage:" + BitConverter.ToString(bytes).Replace("-", "");
        }

        return got?.GetIl2CppType().Name + ":" + value.AsString();
    }

    private static string Reference(InteropReference? reference)
    {
        if (reference == null)
        {
            return "none";
        }

        // Each id entry prints as "ID:Value", separated by spaces. A null id list gives empty
        // brackets.
        var text = reference.GetIl2CppType().Name + "[";
        var id = reference.m_id;
        for (var index = 0; id != null && index < id.Count; index++)
        {
            text += (index > 0 ? " " : "") + id[index].ID + ":" + id[index].Value;
        }

        return text + "]";
    }

    [HarmonyPatch(typeof(PanelManager), nameof(PanelManager.Open),
        new[] { typeof(PanelID), typeof(string), typeof(TypedValue), typeof(Panel.TransitionCompleteCallback),
            typeof(string), typeof(SI.Bindable.RebindMethod) })]
    private static class PanelHook
    {
        // Harmony binds __0, __1 and __2 to the first three arguments by position. Returning void
        // lets the game's own Open run afterwards in every case.
        private static void Prefix(PanelID __0, string __1, TypedValue __2)
        {
            try
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev rec panel {__0?.name} '{__1}' {Describe(__2)}");
            }
            catch
            {
                // never break the open
            }
        }
    }

    [HarmonyPatch(typeof(GameInteropSubsystem), nameof(GameInteropSubsystem.SendEvent))]
    private static class EventHook
    {
        /// <summary>
        /// Errors are swallowed here as well, so a failed log line never stops an event from being
        /// sent.
        /// </summary>
        private static void Prefix(uint __0, InteropReference __1, TypedValue __2)
        {
            try
            {
                TrainingAssistantPlugin.Logger.LogInfo($"[Training] dev rec event {__0} to {Reference(__1)} {Describe(__2)}");
            }
            catch
            {
                // never break the event
            }
        }
    }
}
