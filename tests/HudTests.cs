using System.Linq;
using Nivalis;
using NivalisDishQueue;
using TMPro;
using UnityEngine;
using Xunit;

namespace DishQueueTests;

public class HudTests
{
    [Fact]
    public void The_game_style_panel_takes_the_look_of_the_quest_list()
    {
        Game.StackRamenUnderFriedRice();
        SerializationManager.Save();
        Frames.Step();

        var quest = Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == "QuestList");
        var texts = Game.GameStyleTexts();
        Assert.Equal(2, texts.Length);
        Assert.All(texts, t => Assert.Same(quest.font, t.font));
        Assert.All(texts, t => Assert.Equal(quest.fontSize, t.fontSize));
        Assert.All(texts, t => Assert.Equal(quest.color, t.color));
        Assert.All(texts, t => Assert.True(t.transform.parent == quest.transform.parent));
        Assert.Contains("ON YOUR TRAY   2 / 3 dishes\n▶  Fried Rice\nSTACKED  (served to their customer)\n1  Ramen\n2  —",
            texts.Single(t => t.name == "DishQueuePanel").text.Replace("\r", ""));
        Assert.Equal("Saving with 1 stacked dish(es)", texts.Single(t => t.name == "DishQueueToast").text);
        Assert.Empty(GUI.Labels);

        Frames.Run(2.5f);
        Assert.Single(Game.GameStyleTexts());
    }

    [Fact]
    public void The_classic_panel_draws_the_tray_and_the_toast()
    {
        Game.StackRamenUnderFriedRice();
        DishQueuePlugin.HudStyle.Value = HudStyleOption.Classic;
        SerializationManager.Save();
        Frames.Run(0.3f);

        Assert.Equal(new[] { "ON YOUR TRAY", "2 / 3 dishes", "▶  Fried Rice", "STACKED  (served to their customer)",
            "1", "Ramen", "2", "—", "Saving with 1 stacked dish(es)" }, GUI.Labels);
        Assert.Empty(Game.GameStyleTexts());

        Shift.Drop();
        Frames.Run(0.8f);
        Assert.Contains("hands free – next dish is coming", GUI.Labels);
    }

    [Fact]
    public void Without_a_quest_list_the_classic_panel_is_drawn()
    {
        Game.StackRamenUnderFriedRice();
        Object.Destroy(Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.name == "QuestList").gameObject);
        Frames.Run(0.3f);

        Assert.Contains("ON YOUR TRAY", GUI.Labels);
    }

    [Fact]
    public void Nothing_shows_when_switched_off_empty_or_paused()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Frames.Run(0.3f);
        Assert.Equal("", Game.Shown());

        Game.StackRamenUnderFriedRice();
        foreach (var style in new[] { HudStyleOption.Game, HudStyleOption.Classic })
        {
            DishQueuePlugin.HudStyle.Value = style;
            DishQueuePlugin.ShowHud.Value = false;
            Shift.Pick(1); // a toast
            Frames.Run(0.3f);
            Assert.Equal("", Game.Shown());

            DishQueuePlugin.ShowHud.Value = true;
            Time.timeScale = 0f;
            Frames.Run(0.3f);
            Assert.Equal("", Game.Shown());
            Time.timeScale = 1f;
        }
    }
}
