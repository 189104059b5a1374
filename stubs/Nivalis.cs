// Stand-in for the game Nivalis: the types the plug-in calls, with the game's plain rules
// (pickup, serving, the tray and its take-dish and put-down sequences, the staff queue, saves).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace Nivalis
{
    public static class Singleton<T> where T : class
    {
        public static T Instance;

        public static bool InstanceExist(out T instance)
        {
            instance = Instance;
            return instance != null;
        }
    }

    public class PlayerManager
    {
        public Player LocalPlayer;
    }

    public class Player
    {
        public PlayerCharacter Character;
    }

    public class PlayerCharacter : MonoBehaviour
    {
        public PlayerFocus Focus;
    }

    public class PlayerFocus
    {
        public readonly List<GameObject> ObjectsInFocus = new();
    }

    public class TrayView : MonoBehaviour
    {
    }

    public class PlayerHandsAnimator : MonoBehaviour
    {
        private const int SequenceSteps = 30; // about half a second of frames

        public GameObject tray;
        private Func<bool> sequence; // MoveNext of the running take-dish or put-down sequence

        public bool IsHoldingTray { get; private set; }
        public bool IsPlayingMealAnimation => sequence != null;
        public MealView HeldMeal => tray.GetComponentInChildren<MealView>(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartHoldingMeal(MealView meal)
        {
            meal.transform.SetParent(tray.transform, false);
            meal.transform.localPosition = default;
            meal.GetComponent<Rigidbody>().isKinematic = true;
            IsHoldingTray = true;
            Play(new _StartHoldingMealSequence_d__41().MoveNext);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseTrayMeals()
        {
            foreach (var meal in tray.GetComponentsInChildren<MealView>(true))
            {
                meal.transform.SetParent(null, true);
                meal.GetComponent<Rigidbody>().isKinematic = false;
            }

            Play(new _StopHoldingMealSequence_d__42 { hands = this }.MoveNext);
        }

        // As a coroutine: the first step runs at once, then one a frame.
        private void Play(Func<bool> moveNext) => sequence = moveNext() ? moveNext : null;

        private void Update()
        {
            if (sequence != null && !sequence())
            {
                sequence = null;
            }
        }

        public class _StartHoldingMealSequence_d__41 : Il2CppObjectBase
        {
            private int step;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext() => ++step < SequenceSteps;
        }

        public class _StopHoldingMealSequence_d__42 : Il2CppObjectBase
        {
            internal PlayerHandsAnimator hands;
            private int step;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (++step < SequenceSteps)
                {
                    return true;
                }

                hands.IsHoldingTray = false;
                return false;
            }
        }
    }

    public static class SerializationManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save() => Console.WriteLine("game: saved");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AutoSave() => Console.WriteLine("game: auto-saved");
    }
}

namespace Nivalis.GhostSystem
{
    public interface IGhostView
    {
        nint Pointer { get; }

        T TryCast<T>() where T : Il2CppObjectBase;
    }

    public class Ghost : Il2CppObjectBase
    {
        public IGhostView View; // null while not loaded

        public bool TryGetLoadedView(out IGhostView view)
        {
            view = View;
            return view != null;
        }
    }

    public class GhostReference<T> where T : Ghost
    {
        public GhostReference(T ghost) => Value = ghost;

        public T Value { get; }
        public bool HasValue => Value != null;
    }

    public class MealGhost : Ghost
    {
        public enum PlayerActions { None, BeingSent, BeingCleanedUp }

        public PlayerActions PlayerAction;
        public GhostReference<FoodProcessorGhost> ProcessorMade;
        public VenueOrderReference VenueOrderReference;
        public int ReferencedOrderId;
        public int SpawnableId;
    }

    public class FoodProcessorGhost : Ghost
    {
        public readonly List<MealGhost> Meals = new();

        public void RemoveMeal(GhostReference<MealGhost> meal) => Meals.Remove(meal.Value);
    }
}

namespace Nivalis.GhostSystem.Ai
{
    public class AgentGhost : Ghost
    {
        internal StaffTaskQueue.ServeTask Order;
    }

    /// <summary>A customer at a table; interacting with them serves the dish in hand when it is theirs.</summary>
    public class Agent : MonoBehaviour, IGhostView
    {
        public AgentGhost MyGhost;

        public void DoInteraction()
        {
            var held = Shift.Hands.HeldMeal;
            if (held == null || !held.HasServeTaskForCustomer(MyGhost))
            {
                Shift.Refuse("serving " + name + ": " + (held == null ? "nothing in hand" : "not their dish"));
                return;
            }

            var meal = MealView.CurrentPlayerTask.TryCast<StaffTaskQueue.ServeTask>().Meal;
            var dish = meal.View.TryCast<MealView>();
            dish.transform.SetParent(transform, false);
            dish.transform.localPosition = default;
            dish.isBeingConsumed = true;
            meal.PlayerAction = MealGhost.PlayerActions.None;
            MealView.CurrentPlayerTask = null;
            Shift.Hands.ReleaseTrayMeals();
            Console.WriteLine("game: " + name + " is served " + dish.name);
        }
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    public class Venue : MonoBehaviour
    {
        public StaffTaskQueue CurrentTaskQueue;
    }

    public class VenueOrderReference
    {
        public Venue Venue;
    }

    public class StaffTaskQueue
    {
        public readonly List<StaffTask> Queue = new();
        public readonly List<StaffTask> QueueWaiting = new();
        public readonly List<DelayedTask> DelayedQueue = new();

        public StaffTask GetServeTaskForMeal(MealGhost meal) =>
            Queue.FirstOrDefault(t => t.TryCast<ServeTask>()?.Meal == meal);

        public StaffTask FindCleanupMealTask(MealGhost meal) =>
            Queue.FirstOrDefault(t => t.TryCast<CleanupMealTask>()?.Meal.Value == meal);

        public void RemoveTask(StaffTask task)
        {
            Queue.Remove(task);
            QueueWaiting.Remove(task);
        }

        public class StaffTask : Il2CppObjectBase
        {
            public bool IsObsolete;
        }

        public class ServeTask : StaffTask
        {
            public MealGhost Meal;
            public AgentGhost Customer;
        }

        public class CleanupMealTask : StaffTask
        {
            public GhostReference<MealGhost> Meal;
            public bool MealTaken;
        }

        public class DelayedTask
        {
            public StaffTask Task;
        }
    }

    public class MealView : MonoBehaviour, IGhostView
    {
        public static StaffTaskQueue.StaffTask CurrentPlayerTask;
        public static float CurrentPlayerCancelCountdown;

        public StaffTaskQueue.StaffTask pickUpToServeTask;
        public MealGhost MyGhost;
        public bool CanBeCleanedUp;
        public bool isBeingConsumed;

        /// <summary>Whether the game offers the pickup: one dish at a time, and none that is being eaten.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanInteract() => CurrentPlayerTask == null && !isBeingConsumed;

        /// <summary>The game's pickup.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoInteraction()
        {
            var hands = Shift.Hands;
            var queue = MyGhost.VenueOrderReference.Venue.CurrentTaskQueue;
            var job = pickUpToServeTask ?? (CanBeCleanedUp ? queue.FindCleanupMealTask(MyGhost) : queue.GetServeTaskForMeal(MyGhost));
            var refused = CurrentPlayerTask != null ? "the right hand holds a job"
                : hands.IsPlayingMealAnimation ? "the hands are still busy"
                : job == null ? "no job for it" : null;
            if (refused != null)
            {
                Shift.Refuse("pickup of " + name + ": " + refused);
                return;
            }

            if (hands.HeldMeal != null)
            {
                if (hands.HeldMeal.CanBeCleanedUp)
                {
                    CancelPlayerCleanup();
                }
                else
                {
                    CancelPlayerServing();
                }

                hands.ReleaseTrayMeals();
            }

            queue.RemoveTask(job);
            CurrentPlayerTask = job;
            CurrentPlayerCancelCountdown = 30f;
            if (CanBeCleanedUp)
            {
                job.TryCast<StaffTaskQueue.CleanupMealTask>().MealTaken = true;
                MyGhost.PlayerAction = MealGhost.PlayerActions.BeingCleanedUp;
            }
            else
            {
                MyGhost.PlayerAction = MealGhost.PlayerActions.BeingSent;
                MyGhost.ProcessorMade.Value.RemoveMeal(new GhostReference<MealGhost>(MyGhost));
            }

            hands.StartHoldingMeal(this);
        }

        /// <summary>True when the job in hand is this customer's serve job.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasServeTaskForCustomer(AgentGhost customer) =>
            CurrentPlayerTask?.TryCast<StaffTaskQueue.ServeTask>()?.Customer == customer;

        // The food in hand goes back: its job returns to the queue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CancelPlayerServing()
        {
            var job = CurrentPlayerTask?.TryCast<StaffTaskQueue.ServeTask>();
            if (job != null)
            {
                job.Meal.PlayerAction = MealGhost.PlayerActions.None;
                job.Meal.VenueOrderReference.Venue.CurrentTaskQueue.Queue.Add(job);
                CurrentPlayerTask = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CancelPlayerCleanup()
        {
            var job = CurrentPlayerTask?.TryCast<StaffTaskQueue.CleanupMealTask>();
            if (job != null)
            {
                job.MealTaken = false;
                job.Meal.Value.PlayerAction = MealGhost.PlayerActions.None;
                job.Meal.Value.VenueOrderReference.Venue.CurrentTaskQueue.Queue.Add(job);
                CurrentPlayerTask = null;
            }
        }
    }
}
