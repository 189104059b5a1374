using System.Linq;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;
using NivalisDishQueue;
using UnityEngine;
using Xunit;

namespace DishQueueTests;

public class StackTests
{
    private static StaffTaskQueue Queue => Shift.Venue.CurrentTaskQueue;

    [Fact]
    public void An_extra_pickup_stacks_the_dish_in_hand_with_its_job_and_guards_the_tray()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Pick(1);
        Frames.Run(1f);
        var ramenJob = MealView.CurrentPlayerTask;

        Assert.True(Shift.Pick(2), "the one-dish rule is lifted");
        Assert.Same(Shift.Dishes[1], Shift.Hands.HeldMeal);
        var stacked = Assert.Single(Game.Runner.Stacked);
        Assert.Same(Shift.Dishes[0], stacked.View);
        Assert.Same(ramenJob, stacked.Task);
        Assert.Contains("blocked CancelPlayerServing during an extra pickup", Game.Log);
        Assert.Contains("blocked ReleaseTrayMeals during an extra pickup", Game.Log);
        Assert.Contains("stacked: Ramen (1 on the tray besides the one in hand)", Game.Log);
    }

    [Fact]
    public void Plates_stack_on_plates_and_the_cleanup_cancel_is_blocked()
    {
        Game.Open("dirty:Dish_Plate", "dirty:Dish_Bowl");
        Shift.Pick(1);
        Frames.Run(1f);
        Shift.Pick(2);

        Assert.Same(Shift.Dishes[1], Shift.Hands.HeldMeal);
        Assert.Equal("Dirty Plate", Assert.Single(Game.Runner.Stacked).Label);
        Assert.Contains("blocked CancelPlayerCleanup during an extra pickup", Game.Log);
    }

    [Fact]
    public void A_full_tray_refuses_one_more_dish()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant", "Dish_Soup");
        DishQueuePlugin.MaxExtraDishes.Value = 1;
        Shift.Pick(1);
        Frames.Run(1f);
        Shift.Pick(2);
        Frames.Run(1f);

        Assert.False(Shift.Pick(3));
        Assert.Equal("Tray full (2 dishes)", Game.Runner.Toast);
        Assert.Single(Game.Runner.Stacked);
        Assert.True(Shift.Dishes[2].transform.parent == null);
        Assert.NotNull(Queue.GetServeTaskForMeal(Shift.Dishes[2].MyGhost));
    }

    [Fact]
    public void Food_and_plates_do_not_mix_and_a_stacked_dish_is_not_picked_again()
    {
        Game.StackRamenUnderFriedRice();
        Assert.False(Shift.Pick(1));
        Assert.Single(Game.Runner.Stacked);

        Game.Open("Dish_Ramen", "dirty:Dish_Plate");
        Shift.Pick(1);
        Frames.Run(1f);
        Assert.False(Shift.Pick(2));
        Assert.Equal("Dirty plates don't go with food", Game.Runner.Toast);

        Game.Open("dirty:Dish_Plate", "Dish_Ramen");
        Shift.Pick(1);
        Frames.Run(1f);
        Assert.False(Shift.Pick(2));
        Assert.Equal("Drop the dirty plates first", Game.Runner.Toast);
        Assert.Empty(Game.Runner.Stacked);
    }

    [Fact]
    public void A_dish_the_game_refuses_is_stacked_by_hand()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Pick(1);
        Shift.Pick(2); // the take-dish sequence still runs

        var rice = Shift.Dishes[1].MyGhost;
        Assert.Contains("taking the dish myself", Game.Log);
        Assert.Same(Shift.Dishes[1], Assert.Single(Game.Runner.Stacked).View);
        Assert.Same(Shift.Dishes[0], Shift.Hands.HeldMeal);
        Assert.Null(Queue.GetServeTaskForMeal(rice));
        Assert.Equal(MealGhost.PlayerActions.BeingSent, rice.PlayerAction);
        Assert.DoesNotContain(rice, rice.ProcessorMade.Value.Meals);

        Game.Open("dirty:Dish_Plate", "dirty:Dish_Bowl");
        Shift.Pick(1);
        Shift.Pick(2);
        var bowlJob = (StaffTaskQueue.CleanupMealTask)Assert.Single(Game.Runner.Stacked).Task;
        Assert.True(bowlJob.MealTaken);
        Assert.Equal(MealGhost.PlayerActions.BeingCleanedUp, Shift.Dishes[1].MyGhost.PlayerAction);
        Assert.Empty(Queue.Queue);
    }

    [Fact]
    public void The_job_is_found_in_QueueWaiting_and_in_the_DelayedQueue()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant", "Dish_Soup");
        var riceJob = Queue.GetServeTaskForMeal(Shift.Dishes[1].MyGhost);
        var soupJob = Queue.GetServeTaskForMeal(Shift.Dishes[2].MyGhost);
        Queue.RemoveTask(riceJob);
        Queue.RemoveTask(soupJob);
        Queue.QueueWaiting.Add(riceJob);
        Queue.DelayedQueue.Add(new StaffTaskQueue.DelayedTask { Task = soupJob });

        Shift.Pick(1);
        Shift.Pick(2);
        Shift.Pick(3);

        Assert.Equal(new[] { riceJob, soupJob }, Game.Runner.Stacked.Select(s => s.Task));
        Assert.Empty(Queue.QueueWaiting);
        Assert.Empty(Queue.DelayedQueue);
    }

    [Fact]
    public void A_dish_without_a_job_is_left_with_a_toast()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Leave(2);
        Shift.Pick(1);
        Shift.Pick(2);
        Assert.Equal("Fried Rice has no customer waiting for it", Game.Runner.Toast);
        Assert.Empty(Game.Runner.Stacked);

        Game.Open("dirty:Dish_Plate", "dirty:Dish_Bowl");
        Queue.Queue.RemoveAt(1);
        Shift.Pick(1);
        Shift.Pick(2);
        Assert.Equal("Dirty Bowl can't be picked up yet", Game.Runner.Toast);
        Assert.Empty(Game.Runner.Stacked);
    }

    [Fact]
    public void The_next_stacked_dish_comes_into_free_hands_after_the_delay()
    {
        Game.StackRamenUnderFriedRice();
        var ramenJob = Game.Runner.Stacked[0].Task;
        Shift.Serve(2);
        Assert.True(Shift.Dishes[1].isBeingConsumed);

        Frames.Run(0.9f); // put-down done, the hands free for less than NextDishDelaySeconds
        Assert.Null(Shift.Hands.HeldMeal);
        var tray = Shift.Hands.tray.transform.position.y;
        Assert.Equal(tray + 0.01f + 0.004f, Shift.Dishes[0].GetComponent<Renderer>().bounds.min.y, 4);

        Frames.Run(0.3f);
        Assert.Same(Shift.Dishes[0], Shift.Hands.HeldMeal);
        Assert.Same(ramenJob, MealView.CurrentPlayerTask);
        Shift.Serve(1);
        Assert.True(Shift.Dishes[0].isBeingConsumed);
    }

    [Fact]
    public void Serving_the_customer_of_a_stacked_dish_swaps_it_into_the_hands()
    {
        Game.StackRamenUnderFriedRice();

        Shift.Serve(1);

        Assert.True(Shift.Dishes[0].isBeingConsumed);
        Assert.True(Shift.Dishes[0].transform.parent == Shift.Customers[0].transform);
        Assert.Same(Shift.Dishes[1], Assert.Single(Game.Runner.Stacked).View);
    }

    [Fact]
    public void Dishes_no_longer_wanted_are_let_go_as_they_were()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        var rice = Shift.Dishes[1];
        var trigger = rice.gameObject.AddComponent<Collider>();
        trigger.enabled = false;
        Shift.Pick(1);
        Shift.Pick(2);
        Assert.False(rice.GetComponent<Collider>().enabled);
        Assert.True(rice.GetComponent<Rigidbody>().isKinematic);

        Shift.Leave(2);
        Frames.Step();

        Assert.Empty(Game.Runner.Stacked);
        Assert.Equal("Fried Rice is no longer wanted", Game.Runner.Toast);
        Assert.True(rice.GetComponent<Collider>().enabled);
        Assert.False(trigger.enabled);
        Assert.False(rice.GetComponent<Rigidbody>().isKinematic);
        Assert.True(rice.transform.parent == null);
    }

    [Fact]
    public void A_dish_stacked_without_its_model_keeps_its_job()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Pick(1);
        Frames.Run(1f);
        var ramenJob = MealView.CurrentPlayerTask;
        Shift.Dishes[0].transform.SetParent(null, true); // the dish in hand is not found on the tray

        Shift.Pick(2);
        Frames.Run(0.5f);

        Assert.Null(Assert.Single(Game.Runner.Stacked).View);
        Assert.Same(ramenJob, Game.Runner.Stacked[0].Task);
        Assert.DoesNotContain("no longer wanted", Game.Log);

        Shift.Leave(1);
        Frames.Step();
        Assert.Empty(Game.Runner.Stacked);
        Assert.Equal("dish is no longer wanted", Game.Runner.Toast);
    }

    [Fact]
    public void Mode_Off_lets_go_of_the_stack_and_leaves_the_game_as_it_is()
    {
        Game.StackRamenUnderFriedRice();
        DishQueuePlugin.Mode.Value = PickupMode.Off;
        Frames.Step();
        Assert.Empty(Game.Runner.Stacked);
        Assert.True(Shift.Dishes[0].transform.parent == null);

        Shift.Pick(2);
        Assert.False(Shift.Pick(1));
        Frames.Run(1f);
        Assert.Empty(Game.Runner.Stacked);
        Assert.True(Shift.Dishes[0].transform.parent == null);
    }

    [Fact]
    public void Stacked_dishes_sit_each_on_the_one_below()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant", "dirty:Dish_Plate", "Dish_Soup");
        Shift.Pick(1);
        Shift.Pick(2);
        Shift.Pick(4);
        Frames.Step();

        var held = Shift.Dishes[0].GetComponent<Renderer>().bounds;
        var first = Shift.Dishes[1].GetComponent<Renderer>().bounds;
        var second = Shift.Dishes[3].GetComponent<Renderer>().bounds;
        Assert.Equal(held.max.y + 0.004f, first.min.y, 4);
        Assert.Equal(first.max.y + 0.004f, second.min.y, 4);
        Assert.Equal(held.center.x, second.center.x, 4);
        Assert.Equal(held.center.z, second.center.z, 4);
    }

    [Fact]
    public void Fast_tray_animations_end_after_the_first_step()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        Shift.Pick(1);
        Frames.Run(0.1f);
        Shift.Pick(2);
        Assert.Contains("taking the dish myself", Game.Log);

        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        DishQueuePlugin.FastTrayAnimations.Value = true;
        Shift.Pick(1);
        Frames.Run(0.1f);
        Shift.Pick(2);
        Assert.Contains("sped up the take-dish animation", Game.Log);
        Assert.DoesNotContain("taking the dish myself", Game.Log);
        Assert.Same(Shift.Dishes[1], Shift.Hands.HeldMeal);
    }

    [Fact]
    public void Saving_with_stacked_dishes_warns()
    {
        Game.StackRamenUnderFriedRice();

        SerializationManager.Save();
        Assert.Contains("[Warning:Nivalis Dish Queue] the game is saving while 1 extra dish(es) are stacked", Game.Log);
        Assert.Equal("Saving with 1 stacked dish(es)", Game.Runner.Toast);

        Game.Runner.Toast = null;
        SerializationManager.AutoSave();
        Assert.Equal("Saving with 1 stacked dish(es)", Game.Runner.Toast);
    }

    [Fact]
    public void Without_the_verbose_log_the_stacking_steps_are_not_logged()
    {
        Game.Open("Dish_Ramen", "Dish_FriedRice_Variant");
        DishQueuePlugin.VerboseLog.Value = false;
        Shift.Pick(1);
        Frames.Run(1f);
        Shift.Pick(2);

        Assert.Single(Game.Runner.Stacked);
        Assert.DoesNotContain("stacked:", Game.Log);
        Assert.DoesNotContain("extra pickup:", Game.Log);
    }
}
