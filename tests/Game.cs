using System;
using System.IO;
using System.Linq;
using Nivalis;
using NivalisDishQueue;
using TMPro;
using UnityEngine;
using Xunit;

// The game's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DishQueueTests;

/// <summary>The plug-in loaded once, as the example loads it, from a cfg file in a folder of its own.</summary>
internal static class Game
{
    private static readonly StringWriter log = new();
    public static readonly string LoadLog;

    static Game()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("dishqueue").FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.renvivia.nivalisdishqueue.cfg",
            "[Stack]\n# carry three\nMaxExtraDishes = 2\n\n[Debug]\nVerboseLog = true\n");
        Console.SetOut(log);
        new DishQueuePlugin().Load();
        LoadLog = log.ToString();
    }

    public static string Log => log.ToString();
    public static QueueRunner Runner => QueueRunner.Instance;

    /// <summary>A new shift, with the settings as loaded and what an earlier shift left run out.</summary>
    public static void Open(params string[] orders)
    {
        DishQueuePlugin.Mode.Value = PickupMode.Stack;
        DishQueuePlugin.MaxExtraDishes.Value = 2;
        DishQueuePlugin.FastTrayAnimations.Value = false;
        DishQueuePlugin.ShowHud.Value = true;
        DishQueuePlugin.HudStyle.Value = HudStyleOption.Game;
        DishQueuePlugin.VerboseLog.Value = true;
        Time.timeScale = 1f;
        Shift.Open(orders);
        Frames.Run(3f);
        log.GetStringBuilder().Clear();
    }

    /// <summary>Ramen picked up, then Fried Rice picked up onto it: Fried Rice in hand, Ramen stacked.</summary>
    public static void StackRamenUnderFriedRice()
    {
        Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Pick(1);
        Frames.Run(1f);
        Shift.Pick(2);
        Frames.Run(0.5f);
    }

    /// <summary>What the plug-in shows: the classic panel's labels and the game-style texts.</summary>
    public static string Shown() => string.Join("\n", GUI.Labels.Concat(GameStyleTexts().Select(t => t.text)));

    public static TMP_Text[] GameStyleTexts() => Resources.FindObjectsOfTypeAll<TMP_Text>()
        .Where(t => t.gameObject.activeInHierarchy && !t.name.Contains("Quest")).ToArray();
}
