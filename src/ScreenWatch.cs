/*
 * Tracks when the game opens or closes screens so that screen reading can run only for a few
 * seconds after something changes. Tick runs every frame. A mouse release or key press opens a
 * look window, and at most every 2 seconds Tick calls Hook. Hook subscribes three panel-manager
 * events to Changed, once per manager instance, and Changed counts the event and reopens the
 * window. If hooking throws, the failed flag stops Tick for good.
 */
using System.Runtime.InteropServices;
using BepInEx.Logging;
using FM.GamePlugin;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrainingAssistant;

/// <summary>
/// Gets told when the game opens or closes a screen by following the game's own panel manager, instead of looking
/// for it all the time. Until those events are followed, and for a while after a change or a click, it keeps looking.
/// </summary>
internal static partial class ScreenWatch
{
    /// <summary>
    /// When the product name contains " 26", this is false, so Tick returns at once and the panel
    /// events are never followed.
    /// </summary>
    private static readonly bool Fm27 = !Application.productName.Contains(" 26");
    /// <summary>
    /// Seconds of looking after each change, click or key press, measured in unscaled time.
    /// </summary>
    private const float LookFor = 4;

    /// <summary>How often the game's panels have changed - 0 while they are not followed at all.</summary>
    public static int PanelChanges { get; private set; }

    private static float lookUntil;
    private static float nextHook;
    private static nint hookedTo;
    /// <summary>Whether the panel events of a manager are followed.</summary>
    private static bool Hooked => hookedTo != 0;
    private static bool failed;
    private static PanelManager.PanelReadyDelegate? onReady;
    private static PanelManager.PanelClosedDelegate? onClosed;
    private static PanelManager.NewHighestPanelAfterClosingDelegate? onUncovered;

    /// <summary>Kept looking for a while after a panel change or a click, and always while the panels are not followed.</summary>
    public static bool Looking => !Hooked || Time.unscaledTime < lookUntil;

    /// <summary>
    /// Seconds since the current look window opened: after a change at 10 s, lookUntil is 14, so at
    /// 11.5 s this gives 1.5. It keeps growing after the window closes.
    /// </summary>
    public static float LookingFor => Time.unscaledTime - (lookUntil - LookFor);

    /// <summary>Called every frame. Cheap unless a click of the player's, the keyboard or the hook itself just happened.</summary>
    public static void Tick()
    {
        if (!Fm27 || failed)
            return;

        float now = Time.unscaledTime;
        var mouse = Mouse.current;
        if ((mouse is not null && (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame))
            || Keyboard.current?.anyKey.wasPressedThisFrame == true)
            lookUntil = now + LookFor;

        // The 2-second gate keeps Hook cheap, and it still catches a manager that appears or is
        // replaced later.
        if (now < nextHook)
            return;
        nextHook = now + 2;
        Hook();
    }

    private static void Hook()
    {
        try
        {
            if (!ManualSingleton<PanelManager>.Exists())
                return;
            var manager = ManualSingleton<PanelManager>.Instance;
            // The native pointer is compared so that handlers are never added twice to the same
            // manager; a new pointer means a new manager, which gets hooked afresh.
            if (manager == null || manager.Pointer == hookedTo)
                return;

            // The delegates are made once and kept in static fields, so every manager gets the
            // same instances and they stay referenced.
            onReady ??= new Action<Panel>(_ => Changed());
            onClosed ??= new Action<PanelID, uint>((_, _) => Changed());
            onUncovered ??= new Action<Panel>(_ => Changed());
            manager.OnPanelReady += onReady;
            manager.OnPanelClosed += onClosed;
            manager.OnNewHighestPanelAfterClosing += onUncovered;
            hookedTo = manager.Pointer;
            GameUi.ForgetRoots();
            // Opens a look window right after hooking so the screen already showing gets read.
            Changed();
            TrainingAssistantPlugin.Logger.LogInfo("[Training] screens: looking only after the game's panels change or a click");
        }
        catch (Exception ex)
        {
            // Nothing retries after this, because Tick returns while failed is set.
            failed = true;
            hookedTo = 0;
            TrainingAssistantPlugin.Logger.LogWarning($"[Training] screens: the game's panel events not followed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    private static void Changed()
    {
        // Only the handlers and Hook call this, so the count stays 0 until the events are
        // followed.
        PanelChanges++;
        lookUntil = Time.unscaledTime + LookFor;
    }
}
