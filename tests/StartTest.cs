using System.Linq;
using Nivalis;
using NivalisDishQueue;
using UnityEngine;
using Xunit;

namespace DishQueueTests;

public class StartTest
{
    [Fact]
    public void Load_binds_the_cfg_file_applies_every_patch_and_keeps_the_runner()
    {
        Game.Open("Dish_Ramen");

        Assert.Equal(9, Game.LoadLog.Split('\n').Count(l => l.StartsWith("[Info   :Nivalis Dish Queue] patch applied: ")));
        Assert.DoesNotContain("patch FAILED", Game.LoadLog);
        Assert.Contains("Nivalis Dish Queue 1.0.1 loaded. Mode=Stack MaxExtraDishes=2", Game.LoadLog);
        Assert.True(Game.Runner != null, "the runner survives a new scene");
        Assert.Equal(HideFlags.HideAndDontSave, Game.Runner.gameObject.hideFlags);
        Assert.Equal(0.6f, DishQueuePlugin.NextDishDelaySeconds.Value); // no value in the file: the default
    }
}
