/*
 * Starts the add-on: sets the logger and plan folder, registers and attaches a per-frame
 * component, and starts the updater. Each frame, the component drives the add-on's parts in a
 * fixed order.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using System;
using System.IO;
using UnityEngine;
using Il2CppInterop.Runtime;
using FMTalvoRio;
using Updater = FMTalvoRio.Updater;
using Math = System.Math;

namespace TrainingAssistant;
[BepInPlugin(Guid, "Training Assistant", Version)]
public class TrainingAssistantPlugin : BasePlugin
{
    public const string Guid = "fm.trainingassistant";
    public const string Version = "1.0.2";

    private const string CatalogId = "TrainingAssistant.FM27";

    internal static ManualLogSource Logger;

    public override void Load()
    {
        Logger = base.Log;
        PlanStore.Folder = Path.Combine(Paths.ConfigPath, "TrainingAssistant");
        // The component type must be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<TrainingAssistantTicker>();
        AddComponent<TrainingAssistantTicker>();
        base.Log.LogInfo("[Training] " + Version + " loaded");
        Updater.PluginAutoUpdater.Start(CatalogId, Version, base.Log);
    }
}
public class TrainingAssistantTicker : MonoBehaviour
{
    public static TrainingAssistantTicker Instance;

    /// <summary>
    /// When set, Update calls this instead of Step, so the regular per-frame work is skipped.
    /// </summary>
    public Action Forward;

    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor; the latest
    /// instance is kept in Instance.
    /// </summary>
    public TrainingAssistantTicker(IntPtr pointer)
    : base(pointer)
    {
        Instance = this;
    }

    public static void Step()
    {
        // While measuring, only the measured step runs and the regular ticks are skipped.
        if (DevTools.Measuring)
        {
            DevTools.MeasuredStep();
            return;
        }
        ScreenWatch.Tick();
        GameData.Tick();
        Ui.Tick();
        EntryPoints.Tick();
        PlanWindow.Tick();
        DevTools.Tick();
    }

    private void Update()
    {
        if (this.Forward != null)
        {
            this.Forward();
            return;
        }
        Step();
    }
}
