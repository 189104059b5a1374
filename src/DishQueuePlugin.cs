/*
 * Sets the mod up when BepInEx loads it. It binds each setting to a config entry kept in a public
 * static field so any code can read it, registers QueueRunner with the IL2CPP runtime and attaches
 * it to a persistent hidden GameObject, and then applies the Harmony patches. The two enums supply
 * the values for the Mode and HudStyle settings.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace NivalisDishQueue;

[BepInPlugin(Guid, Name, Version)]
public class DishQueuePlugin : BasePlugin
{
    public const string Guid = "com.renvivia.nivalisdishqueue";
    public const string Name = "Nivalis Dish Queue";
    public const string Version = "1.0.1";

    /// <summary>
    /// Static copy of the plugin's log source, so code outside the plugin instance can write to it.
    /// </summary>
    public static ManualLogSource Logger;

    public static ConfigEntry<PickupMode> Mode;
    public static ConfigEntry<int> MaxExtraDishes;
    public static ConfigEntry<float> NextDishDelaySeconds;
    public static ConfigEntry<bool> FastTrayAnimations;
    public static ConfigEntry<bool> ShowHud;
    public static ConfigEntry<HudStyleOption> HudStyle;
    public static ConfigEntry<float> HudScale;
    public static ConfigEntry<bool> VerboseLog;

    public override void Load()
    {
        Logger = Log;

        // Config.Bind returns the value already saved in the config file when there is one, so
        // each default here only applies to a missing key.
        Mode = Config.Bind("General", "Mode", PickupMode.Stack,
            "Stack = carry several dishes (default). Off = the mod does nothing and the game behaves as normal.");
        MaxExtraDishes = Config.Bind("Stack", "MaxExtraDishes", 3,
            "How many dishes you can stack on your tray besides the one in your hands (3 = carry 4 in total).");
        NextDishDelaySeconds = Config.Bind("Stack", "NextDishDelaySeconds", 0.6f,
            "Pause after serving or dropping a dish before the next stacked dish moves into your hands, in seconds. 0 = instant.");
        FastTrayAnimations = Config.Bind("Stack", "FastTrayAnimations", false,
            "true = skip the tray animations (taking a dish into your hands, putting one down, serving, dropping plates) so they finish instantly. false = the game's normal animations.");
        ShowHud = Config.Bind("Display", "ShowHud", true,
            "Show the \"On Your Tray\" panel listing the dish in your hands and the stacked dishes, and the short message at the bottom of the screen when a dish can't be picked up (tray full, wrong kind of dish...).");
        HudStyle = Config.Bind("Display", "HudStyle", HudStyleOption.Game,
            "Game = the panel uses the game's own font and quest-list look. Classic = a simple rounded panel.");
        HudScale = Config.Bind("Display", "HudScale", 1.0f,
            "Size of the panel: 1 = normal, 1.2 = 20% bigger, 0.8 = 20% smaller.");
        VerboseLog = Config.Bind("Debug", "VerboseLog", false,
            "Write every stacking step to BepInEx\\LogOutput.log (useful when reporting a bug).");

        // The type must be registered before AddComponent below, because IL2CPP cannot create an
        // injected component it has not been told about.
        ClassInjector.RegisterTypeInIl2Cpp<QueueRunner>();
        var host = new GameObject("NivalisDishQueueRunner");
        // DontDestroyOnLoad keeps the runner alive across scene loads, and HideAndDontSave keeps
        // the object out of the hierarchy and out of saved scenes.
        Object.DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<QueueRunner>();

        // Patching comes last, after the runner exists and every config entry is bound.
        Patches.ApplyAll(new Harmony(Guid));
        Log.LogInfo($"{Name} {Version} loaded. Mode={Mode.Value} MaxExtraDishes={MaxExtraDishes.Value}");
    }
}

public enum PickupMode
{
    Off,
    Stack,
}

public enum HudStyleOption
{
    Game,
    Classic,
}
