// Stand-in for the game Nivalis: a shift (the player with hands, tray and camera, the venue and its staff
// queue, the orders, the HUD's quest list) and what the player's keys do in it.
using System;
using Il2CppSystem.Collections.Generic;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Nivalis
{
    public static class Shift
    {
        public static readonly List<MealView> Dishes = new();
        public static readonly List<Agent> Customers = new();

        public static PlayerHandsAnimator Hands { get; private set; }
        public static Venue Venue { get; private set; }

        /// <summary>A new shift (a new scene) with one dish per order: "Dish_Ramen" with its customer waiting
        /// for it, or "dirty:Dish_Ramen" for a dirty plate on a table.</summary>
        public static void Open(params string[] orders)
        {
            Frames.LoadScene();
            Dishes.Clear();
            Customers.Clear();
            MealView.CurrentPlayerTask = null;

            var player = new GameObject("Player").AddComponent<PlayerCharacter>();
            player.Focus = new PlayerFocus();
            Singleton<PlayerManager>.Instance = new PlayerManager { LocalPlayer = new Player { Character = player } };
            Hands = Place("Hands", player.transform, default).AddComponent<PlayerHandsAnimator>();
            Hands.tray = Place("Tray", Hands.transform, new Vector3(0f, 1.1f, 0.4f));
            Hands.tray.AddComponent<TrayView>();
            Place("Main Camera", player.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
            var quests = Place("QuestList", new GameObject("HUD").transform, new Vector3(-760f, 300f, 0f)).AddComponent<TextMeshProUGUI>();
            quests.font = new TMP_FontAsset { name = "Nivalis-Regular SDF" };
            quests.fontSize = 26f;
            quests.color = new Color(0.93f, 0.86f, 0.68f, 1f);
            quests.text = "Quests";

            Venue = new GameObject("Venue").AddComponent<Venue>();
            Venue.CurrentTaskQueue = new StaffTaskQueue();
            var kitchen = new FoodProcessorGhost();
            foreach (var order in orders)
            {
                var dirty = order.StartsWith("dirty:");
                var go = Place((dirty ? order[6..] : order) + "(Clone)", null, new Vector3(Dishes.Count * 0.5f, 1f, 2f));
                go.AddComponent<Renderer>().localBounds = dirty
                    ? new Bounds(new Vector3(0f, 0.015f, 0f), new Vector3(0.26f, 0.03f, 0.26f))
                    : new Bounds(new Vector3(0f, 0.04f, 0f), new Vector3(0.3f, 0.08f, 0.3f));
                go.AddComponent<Collider>();
                go.AddComponent<Rigidbody>();
                var dish = go.AddComponent<MealView>();
                dish.CanBeCleanedUp = dirty;
                dish.MyGhost = new MealGhost { View = dish, VenueOrderReference = new VenueOrderReference { Venue = Venue } };
                Dishes.Add(dish);
                if (dirty)
                {
                    Venue.CurrentTaskQueue.Queue.Add(new StaffTaskQueue.CleanupMealTask { Meal = new GhostReference<MealGhost>(dish.MyGhost) });
                    continue;
                }

                var customer = Place("Customer " + (Customers.Count + 1), null, new Vector3(Customers.Count, 0.8f, 5f)).AddComponent<Agent>();
                customer.MyGhost = new AgentGhost { View = customer };
                customer.MyGhost.Order = new StaffTaskQueue.ServeTask { Meal = dish.MyGhost, Customer = customer.MyGhost };
                Customers.Add(customer);
                dish.MyGhost.ProcessorMade = new GhostReference<FoodProcessorGhost>(kitchen);
                kitchen.Meals.Add(dish.MyGhost);
                Venue.CurrentTaskQueue.Queue.Add(customer.MyGhost.Order);
            }
        }

        /// <summary>Looks at dish n and presses interact; returns whether the game offered the pickup.</summary>
        public static bool Pick(int n)
        {
            var dish = Dishes[n - 1];
            Look(dish.gameObject);
            var offered = dish.CanInteract();
            dish.DoInteraction();
            return offered;
        }

        /// <summary>Looks at customer n and presses interact.</summary>
        public static void Serve(int n)
        {
            Look(Customers[n - 1].gameObject);
            Customers[n - 1].DoInteraction();
        }

        /// <summary>Puts down what is in hand: food goes back, plates go into the dishwasher.</summary>
        public static void Drop()
        {
            var held = Hands.HeldMeal;
            if (held == null)
            {
                Refuse("drop: nothing in hand");
                return;
            }

            if (held.CanBeCleanedUp)
            {
                MealView.CurrentPlayerTask = null;
                Object.Destroy(held.gameObject);
            }
            else
            {
                MealView.CancelPlayerServing();
            }

            Hands.ReleaseTrayMeals();
        }

        /// <summary>Customer n gets up and leaves: their job is obsolete and leaves the queue.</summary>
        public static void Leave(int n)
        {
            var customer = Customers[n - 1];
            customer.MyGhost.Order.IsObsolete = true;
            Venue.CurrentTaskQueue.RemoveTask(customer.MyGhost.Order);
            customer.gameObject.SetActive(false);
        }

        internal static void Refuse(string why) => Console.WriteLine("game refuses " + why);

        private static void Look(GameObject target)
        {
            var focus = Singleton<PlayerManager>.Instance.LocalPlayer.Character.Focus.ObjectsInFocus;
            focus.Clear();
            focus.Add(target);
        }

        private static GameObject Place(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }
    }
}
