using System;
using BepInEx;
using UnityEngine;

using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;

using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NivalisDishQueue
{
    /// <summary>
    /// The stacking feature.
    ///
    /// Idea: the game only ever lets the player carry ONE dish. Walk past 3
    /// waiting customers and the third one is ignored until you go back. With
    /// this, each of those extra pickups keeps the PREVIOUS dish as well, and
    /// the second you free up your hands that dish goes back on, so you can
    /// bring out A, B, C walking forward and the queue takes care of itself.
    ///
    /// How it works:
    ///   * The game's own pickup code refuses while you are holding a dish.
    ///     The harmony patches lift that check, and then this class decides
    ///     what is actually allowed instead: at most MaxExtraDishes extra
    ///     ones, and not dirty plates on top of food.
    ///   * The job of the dish that was already in your hand is taken off you
    ///     just before the pickup, so the game's own "right hand is free"
    ///     checks and its own hand animation for the new dish still work. The
    ///     game is allowed to replace your current job with the new one; your
    ///     old job is stored with the dish it was for, and it comes back the
    ///     moment there is nothing to hold anymore.
    ///   * Every parked dish follows your tray, so it stays in front of you.
    /// </summary>
    public partial class QueueRunner : MonoBehaviour
    {
        /// <summary>
        /// The IL2CPP interop layer uses this constructor to wrap the native object.
        /// </summary>
        public QueueRunner(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Set in Awake, so the most recently awakened component is the one the patches reach.
        /// </summary>
        public static QueueRunner Instance;

        internal readonly List<Carried> Stacked = new List<Carried>();

        // The pickup that is in progress (the game's code runs between these
        // two calls), so the harmony patches can tell "the game's own pickup"
        // apart from everything else.
        internal bool InStackPickup;
        Carried pending;

        // The staff-queue job handed to the new dish as its serve task during
        // an extra pickup (taken back when the game refuses that pickup).
        StaffTaskQueue.StaffTask givenJob;

        // Local pose of the dish that was in hand, given to the new dish when
        // it has to be placed on the tray by hand.
        Vector3 pendingLocalPos;
        Quaternion pendingLocalRot;
        bool pendingHadPose;
        float nextSwapAllowed;
        string verifyLabel;
        float verifyAt = -1f;

        // Message shown in the HUD.
        internal string Toast;
        internal float ToastUntil;
        internal float FlashUntil;

        // When the hands were free while dishes were waiting (to resume only
        // after NextDishDelaySeconds of that).
        float freeSince = -1f;

        // Label of what is in your hands (shown in the HUD).
        float nextHeldRefresh;
        string heldLabel;

        PlayerHandsAnimator cachedHands;
        float nextErrorLog;

        // The last staff-task queue a job was found in (used when the venue
        // of a dish is not known).
        static StaffTaskQueue cachedQueue;

        // Verbose-only: limit how many sped-up animations are logged.
        int fastTrayLogs;

        /// <summary>
        /// Vertical gap of 4 mm between stacked dishes.
        /// </summary>
        const float StackGap = 0.004f;

        #region unity lifecycle

        void Awake() => Instance = this;

        // Decide what to do with the stacked dishes, every frame (cheap).
        void Update()
        {
            try
            {
                // Leaving Stack mode releases every stacked dish on the next frame.
                if (DishQueuePlugin.Mode.Value != PickupMode.Stack)
                {
                    // Any other mode: let go of whatever was stacked.
                    if (Stacked.Count > 0)
                        DropAll("mode is " + DishQueuePlugin.Mode.Value);
                    return;
                }
                RefreshHeld();
                // DropObsolete runs before PromoteWhenFree, so a dish whose job has gone obsolete
                // is never moved into the hands.
                DropObsolete();
                VerifyPromotion();
                PromoteWhenFree();
            }
            catch (Exception e) { LogError("update failed: " + e); }
        }

        // After the game has moved the animation around: keep the stacked
        // dishes on the tray (so nothing floats where you left it).
        void LateUpdate()
        {
            // A layout failure is logged, but the HUD tick below still runs every frame.
            try { LayoutStack(); }
            catch (Exception e) { LogError("layout failed: " + e); }
            GameHud.Tick(this);
        }

        // On-screen list of what is stacked.
        void OnGUI()
        {
            try { Hud.Draw(this); }
            catch (Exception e) { LogError("hud failed: " + e); }
        }

        #endregion

        #region pickup restrictions (called from the harmony patches)

        /// <summary>
        /// True when the game's "right hand must be free" check should be
        /// lifted for this food, i.e. you are allowed to pick it up even
        /// though you are already holding a dish.
        /// </summary>
        public bool ShouldLiftRestriction(MealView meal)
        {
            var mode = DishQueuePlugin.Mode.Value;
            if (mode == PickupMode.Off) return false;
            var hands = LocalHands();
            if (hands == null || !hands.IsHoldingTray) return false;
            // The tray-full limit applies only in Stack mode. The one dish in hand is not counted
            // in Stacked.
            if (mode == PickupMode.Stack && Stacked.Count >= DishQueuePlugin.MaxExtraDishes.Value) return false;
            if (Reject(meal) != null) return false;
            return true;
        }

        /// <summary>
        /// Why a dish may NOT be picked up while something is already being
        /// held, or null when it is fine.
        /// </summary>
        string Reject(MealView meal)
        {
            if (!meal.gameObject.activeInHierarchy) return "inactive";
            if (meal.isBeingConsumed) return "being eaten";
            var held = MealView.CurrentPlayerTask;
            // Mixing rule: a dirty plate may only join while a cleanup job is held, and food only
            // while a serving job is held. An empty hand skips this check.
            if (held != null && meal.CanBeCleanedUp != IsCleanupJob(held))
                return meal.CanBeCleanedUp ? "dirty plate while carrying food" : "food while carrying dirty plates";
            if (IsCarriedBySomeone(meal.transform)) return "carried by someone";
            if (IsStacked(meal)) return "already on your tray";
            return null;
        }

        static bool IsCarriedBySomeone(Transform t)
        {
            // The search starts at the parent, so components on the dish itself do not count.
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                if (p.GetComponent<PlayerCharacter>() != null) return true;
                if (p.GetComponent<Agent>() != null) return true;
                if (p.GetComponent<TrayView>() != null) return true;
            }
            return false;
        }

        #endregion

        #region the actual pickup (called from the MealView.TryPickUp patches)

        /// <summary>
        /// First half of an extra pickup: take the job of the dish that is in
        /// the hands away (it is kept with that dish), remember the dish's
        /// pose, and let the game do its own pickup. Returns false to cancel
        /// the game's pickup.
        /// </summary>
        internal bool BeforePickup(MealView view)
        {
            if (DishQueuePlugin.Mode.Value != PickupMode.Stack) return true;
            var hands = LocalHands();
            if (hands == null || !hands.IsHoldingTray) return true;
            // A dish already on the stack cannot be picked up again.
            if (IsStacked(view)) return false;
            var current = MealView.CurrentPlayerTask;
            // No job is held, so no pending entry is made and InStackPickup stays false.
            // AfterPickup then returns at once.
            if (current == null) return true;                    // nothing to keep: normal pickup

            if (Stacked.Count >= DishQueuePlugin.MaxExtraDishes.Value)
            { Notify("Tray full (" + (DishQueuePlugin.MaxExtraDishes.Value + 1) + " dishes)"); return false; }

            var held = HeldView();
            // Picking up the dish that is already in hand is cancelled.
            if (held != null && held.Pointer == view.Pointer) return false;

            var skip = Reject(view);
            if (skip != null)
            {
                // dirty plates do not mix with food
                Notify(view.CanBeCleanedUp ? "Dirty plates don't go with food" : "Drop the dirty plates first");
                return false;
            }

            // The job and countdown are captured here, before the job is cleared below, and
            // restored by AfterPickup or by a later promotion.
            pending = new Carried
            {
                View = held,
                Task = current,
                Countdown = MealView.CurrentPlayerCancelCountdown,
                Label = held != null ? (IsCleanupJob(current) ? "Dirty " : "") + Pretty(held.name) : "dish",
            };
            // If the held model was not found, the new dish keeps whatever local pose the
            // parenting gives it.
            pendingHadPose = held != null;
            if (held != null)
            {
                pendingLocalPos = held.transform.localPosition;
                pendingLocalRot = held.transform.localRotation;
            }

            // Give the job away NOW, so the game sees free hands.
            MealView.CurrentPlayerTask = null;
            InStackPickup = true;

            // A serving dish without a serve job of its own gets the one found
            // for it in the staff queue, so the game's pickup takes that job
            // along; it is remembered to be taken back if the pickup is refused.
            var cleaning = view.CanBeCleanedUp;
            var wasAServeJob = view.pickUpToServeTask != null;
            givenJob = null;
            var queuedJob = FindJob(view, cleaning, out _);
            // Only serving dishes without a serve job of their own are given the queued one. Dirty
            // plates never are.
            if (!cleaning && !wasAServeJob && queuedJob != null)
            {
                view.pickUpToServeTask = queuedJob;
                givenJob = queuedJob;
            }

            Log("extra pickup: keeping " + pending.Label + " while the game picks up "
                + (cleaning ? "dirty " : "") + Pretty(view.name)
                + " (cancel countdown " + pending.Countdown.ToString("0.0")
                + ", dish had serve job=" + wasAServeJob + ", found its "
                + (cleaning ? "cleanup" : "serving") + " job in the staff queue=" + (queuedJob != null) + ")");
            return true;
        }

        /// <summary>
        /// Second half: the game has put the new dish in (if it could). Either
        /// stack the previous dish and carry the new one, or - when the game's
        /// own pickup was refused - give the previous job back and take the
        /// new dish onto the stack by hand.
        /// </summary>
        internal void AfterPickup(MealView view)
        {
            if (!InStackPickup) return;
            InStackPickup = false;
            var p = pending;
            pending = null;
            // Without a pending entry there is nothing to stack or restore.
            if (p == null) return;

            var added = MealView.CurrentPlayerTask;
            // Either the game put nothing into the hands, or the job in them is still the one
            // parked here. Both mean the game's own pickup did not take the new dish.
            if (added == null || added.Pointer == p.Task.Pointer)
            {
                // The game did not take the new dish: the previous job goes
                // back into the hands and the new dish onto the stack.
                MealView.CurrentPlayerTask = p.Task;
                MealView.CurrentPlayerCancelCountdown = p.Countdown;
                // Take back the serve job handed to the dish above.
                if (givenJob != null && view.pickUpToServeTask != null && view.pickUpToServeTask.Pointer == givenJob.Pointer)
                    view.pickUpToServeTask = null;
                givenJob = null;
                Log("the game's own pickup refused (now " + (added == null ? "none" : "unchanged") + "); taking the dish myself");
                TakeOntoStack(view, p.Countdown);
                return;
            }
            givenJob = null;

            // The game took the new dish; if the hands animation did not put
            // it under the tray, place it there by hand with the pose of the
            // dish that was in hand before.
            var hands = LocalHands();
            if (hands != null && hands.tray != null
                && !IsUnder(view.transform, hands.tray.transform))
            {
                // `false` keeps the local values, so the copied local pose places the dish where
                // the previous one sat on the tray.
                view.transform.SetParent(hands.tray.transform, false);
                if (pendingHadPose)
                {
                    view.transform.localPosition = pendingLocalPos;
                    view.transform.localRotation = pendingLocalRot;
                }
                var rb = view.GetComponent<Rigidbody>();
                // A kinematic body stops physics from moving the dish off the tray.
                if (rb != null) rb.isKinematic = true;
                Log("placed " + Pretty(view.name) + " in the hands myself (the hands animation did not)");
            }

            if (p.View == null)
                Log("extra pickup: could not find the dish that was in hand; its job is kept but it has no model");

            // This entry may have a null View. It still holds the job, which is what gets served.
            Stacked.Add(p);
            Prepare(p);
            FlashUntil = Time.unscaledTime + 1f;
            Log("stacked: " + p.Label + " (" + Stacked.Count + " on the tray besides the one in hand)");
            LogTray();
        }

        #endregion

        #region taking a dish onto the stack by hand

        /// <summary>
        /// Stack a dish without the game's pickup: its job is taken out of the
        /// staff queue and kept with the dish, the meal is marked as being
        /// served or cleaned up, and a served meal is taken out of its food
        /// processor.
        /// </summary>
        void TakeOntoStack(MealView view, float countdown)
        {
            var cleaning = view.CanBeCleanedUp;
            var label = (cleaning ? "Dirty " : "") + Pretty(view.name);
            StaffTaskQueue queue;
            var job = FindJob(view, cleaning, out queue);
            if (job == null)
            {
                Log("manual pickup of " + label + ": no " + (cleaning ? "cleanup" : "serving")
                    + " job found for it in the staff queue; left where it is");
                Notify(cleaning ? label + " can't be picked up yet" : label + " has no customer waiting for it");
                return;
            }
            // If removing the job throws, nothing is stacked and the dish stays where it is.
            try { RemoveJob(queue, job); }
            catch (Exception e)
            { Log("manual pickup of " + label + ": removing its job from the staff queue failed: " + e.Message); return; }

            MealGhost meal = null;
            // Reading the ghost may throw. In that case meal stays null and no processor or player
            // action is changed.
            try { meal = view.MyGhost; } catch { }
            var processor = "no dish data";
            if (cleaning)
            {
                processor = "dirty plate, no processor";
                try
                {
                    var cu = job.TryCast<StaffTaskQueue.CleanupMealTask>();
                    if (cu != null) cu.MealTaken = true;
                }
                catch { }
                try { if (meal != null) meal.PlayerAction = MealGhost.PlayerActions.BeingCleanedUp; }
                catch (Exception e) { Log("could not mark " + label + " as being cleaned up: " + e.Message); }
            }
            else if (meal != null)
            {
                processor = RemoveFromProcessor(meal);
                try { meal.PlayerAction = MealGhost.PlayerActions.BeingSent; }
                catch (Exception e) { Log("could not mark " + label + " as being served: " + e.Message); }
            }

            view.pickUpToServeTask = null;
            // A zero or negative countdown is replaced with 10 seconds.
            var s = new Carried { View = view, Task = job, Countdown = countdown > 0 ? countdown : 10f, Label = label };
            Stacked.Add(s);
            Prepare(s);
            FlashUntil = Time.unscaledTime + 1f;
            Log("manual pickup: stacked " + label + " (job taken from the staff queue, processor: "
                + processor + "; " + Stacked.Count + " on the tray besides the one in hand)");
        }

        /// <summary>
        /// Take a meal also out of its food processor (the machine that plated
        /// it counts its dishes), so it does not look like it is still there.
        /// </summary>
        static string RemoveFromProcessor(MealGhost meal)
        {
            FoodProcessorGhost proc = null;
            try
            {
                var r = meal.ProcessorMade;
                if (r != null && r.HasValue) proc = r.Value;
            }
            catch (Exception e) { return "lookup failed (" + e.Message + ")"; }
            if (proc == null) return "none recorded";
            try { proc.RemoveMeal(new GhostReference<MealGhost>(meal)); return "removed"; }
            catch (Exception e)
            {
                // If RemoveMeal throws, removing the meal from the processor's list is tried
                // instead. If that also fails, the first exception's message is reported.
                try { return proc.Meals.Remove(meal) ? "removed from its list" : "not on it"; }
                catch { return "remove failed (" + e.Message + ")"; }
            }
        }

        /// <summary>
        /// The staff-queue job that belongs to this dish (a customer waiting
        /// for it, or a plate that has to be taken away), looked up in the
        /// queue of the dish's venue, or else in the queues of all venues.
        /// </summary>
        internal static StaffTaskQueue.StaffTask FindJob(MealView view, bool dirty, out StaffTaskQueue queue)
        {
            queue = null;
            MealGhost meal = null;
            try { meal = view.MyGhost; } catch { }
            var q = QueueFor(meal);
            // Once any queue is found, even the cached one, the all-venue search below is skipped.
            // A miss in that queue returns null without looking further.
            if (q != null)
            {
                var jobInMyVenue = FindIn(q, view, meal, dirty);
                // The static cache is updated only on a hit. It is shared by all instances and is
                // what QueueFor falls back to.
                if (jobInMyVenue != null) cachedQueue = q;
                queue = q;
                return jobInMyVenue;
            }
            // Last resort: search the queues of all venues.
            foreach (var v in Resources.FindObjectsOfTypeAll<Venue>())
            {
                StaffTaskQueue venueQueue = null;
                try { venueQueue = v != null ? v.CurrentTaskQueue : null; } catch { }
                if (venueQueue == null) continue;
                var job = FindIn(venueQueue, view, meal, dirty);
                if (job != null) { cachedQueue = queue = venueQueue; return job; }
            }
            return null;
        }

        // The live queue of the venue the dish belongs to, or the last queue
        // a job was found in.
        static StaffTaskQueue QueueFor(MealGhost meal)
        {
            try
            {
                var r = meal != null ? meal.VenueOrderReference : null;
                var v = r != null ? r.Venue : null;
                var q = v != null ? v.CurrentTaskQueue : null;
                if (q != null) return q;
            }
            catch { }
            return cachedQueue;
        }

        static StaffTaskQueue.StaffTask FindIn(StaffTaskQueue q, MealView view, MealGhost meal, bool dirty)
        {
            if (meal != null)
            {
                try
                {
                    // The queue's direct lookups are tried first. Then come linear scans of Queue,
                    // QueueWaiting and the delayed entries, in that order.
                    var fast = dirty ? q.FindCleanupMealTask(meal) : q.GetServeTaskForMeal(meal);
                    if (fast != null) return fast;
                }
                catch { }
            }
            var j = MatchIn(q.Queue, view, meal, dirty) ?? MatchIn(q.QueueWaiting, view, meal, dirty);
            if (j != null) return j;
            var delayed = q.DelayedQueue;
            if (delayed != null)
                for (var i = 0; i < delayed.Count; i++)
                {
                    // Delayed entries wrap their task, so the task is unwrapped before matching.
                    var task = delayed[i] != null ? delayed[i].Task : null;
                    if (task != null && IsJobFor(task, view, meal, dirty)) return task;
                }
            return null;
        }

        static StaffTaskQueue.StaffTask MatchIn(Il2CppSystem.Collections.Generic.List<StaffTaskQueue.StaffTask> list,
                                                MealView view, MealGhost meal, bool dirty)
        {
            if (list == null) return null;
            for (var i = 0; i < list.Count; i++)
                if (list[i] != null && IsJobFor(list[i], view, meal, dirty)) return list[i];
            return null;
        }

        static bool IsJobFor(StaffTaskQueue.StaffTask task, MealView view, MealGhost meal, bool dirty)
        {
            MealGhost dish = null;
            if (dirty)
            {
                var cu = task.TryCast<StaffTaskQueue.CleanupMealTask>();
                if (cu == null) return false;
                try
                {
                    var r = cu.Meal;
                    if (r != null && r.HasValue) dish = r.Value;
                }
                catch { }
            }
            else
            {
                var st = task.TryCast<StaffTaskQueue.ServeTask>();
                if (st == null) return false;
                dish = st.Meal;
            }
            if (dish == null) return false;
            // with the dish's ghost known, the job's dish ghost is compared to
            // it; otherwise the job's dish view is compared to this dish
            if (meal != null) return dish.Pointer == meal.Pointer
                                   || (dish.ReferencedOrderId > 0 && dish.ReferencedOrderId == meal.ReferencedOrderId
                                       && dish.SpawnableId == meal.SpawnableId);
            IGhostView dgv;
            // Without a ghost for this dish, the job's loaded view is compared to this dish's view
            // instead.
            return dish.TryGetLoadedView(out dgv) && dgv != null && dgv.Pointer == view.Pointer;
        }

        /// <summary>
        /// Take a job out of the staff queue: its lists and the delayed queue.
        /// </summary>
        static void RemoveJob(StaffTaskQueue q, StaffTaskQueue.StaffTask task)
        {
            q.RemoveTask(task);
            var delayed = q.DelayedQueue;
            if (delayed == null) return;
            // Iterating backwards keeps RemoveAt from skipping the entry after each one removed.
            for (var i = delayed.Count - 1; i >= 0; i--)
            {
                var t = delayed[i] != null ? delayed[i].Task : null;
                if (t != null && t.Pointer == task.Pointer) delayed.RemoveAt(i);
            }
        }

        internal static bool IsCleanupJob(StaffTaskQueue.StaffTask task)
        {
            // A null task, or a failed cast, counts as not a cleanup job.
            try { return task != null && task.TryCast<StaffTaskQueue.CleanupMealTask>() != null; }
            catch { return false; }
        }

        #endregion

        #region the stacked dish for the customer in front of you

        /// <summary>
        /// The game asks "is the dish in hand the one for this customer?".
        /// While its own answer is "yes" nothing changes; when it is "no" and
        /// a stacked dish belongs to that customer (the one in focus), that
        /// dish is swapped into the hands and the answer is asked again.
        /// </summary>
        internal void OnServeQuery(AgentGhost customer, ref bool result)
        {
            // This acts only when the game's own answer was "no" and something is stacked.
            if (DishQueuePlugin.Mode.Value != PickupMode.Stack || result || customer == null || Stacked.Count == 0) return;
            // The 0.5 s cooldown set by Swap prevents a second swap when the game asks again right
            // after.
            if (Time.unscaledTime < nextSwapAllowed) return;
            var i = -1;
            for (var k = 0; k < Stacked.Count; k++)
                if (IsForCustomer(Stacked[k].Task, customer)) { i = k; break; }
            if (i < 0) return;
            // Only for the customer the player is looking at.
            if (!IsFocused(customer)) return;
            Swap(i);
            // The game asked about the OLD dish: answer for the dish now in hand.
            result = MealView.CurrentPlayerTask != null && IsForCustomer(MealView.CurrentPlayerTask, customer);
        }

        static bool IsForCustomer(StaffTaskQueue.StaffTask task, AgentGhost customer)
        {
            var st = task != null ? task.TryCast<StaffTaskQueue.ServeTask>() : null;
            var c = st != null ? st.Customer : null;
            return c != null && c.Pointer == customer.Pointer;
        }

        /// <summary>True when the given customer is what the player has in
        /// focus (crosshair) right now.</summary>
        bool IsFocused(AgentGhost customer)
        {
            try
            {
                IGhostView gv;
                // Whenever focus cannot be determined, this returns true, so the swap is allowed
                // rather than blocked.
                if (!customer.TryGetLoadedView(out gv) || gv == null) return true;   // cannot tell here
                var component = gv.TryCast<Component>();
                if (component == null) return true;
                PlayerManager pm;
                if (!Singleton<PlayerManager>.InstanceExist(out pm) || pm.LocalPlayer == null || pm.LocalPlayer.Character == null) return true;
                var focus = pm.LocalPlayer.Character.Focus;
                var objs = focus != null ? focus.ObjectsInFocus : null;
                if (objs == null) return true;
                var id = component.gameObject.GetInstanceID();
                for (var i = 0; i < objs.Count; i++)
                    if (objs[i] != null && objs[i].GetInstanceID() == id) return true;
                return false;
            }
            catch { return true; }   // never change behaviour because of a lookup failure
        }

        /// <summary>
        /// Put the dish in hand onto the stack in place of the stacked one
        /// (when it has a job) and take the stacked dish into the hands.
        /// </summary>
        void Swap(int idx)
        {
            var hands = LocalHands();
            var next = Stacked[idx];
            var put = new Carried
            {
                View = HeldView(),
                Task = MealView.CurrentPlayerTask,
                Countdown = MealView.CurrentPlayerCancelCountdown,
            };
            put.Label = put.View != null ? Pretty(put.View.name) : "dish";
            Stacked.RemoveAt(idx);
            // A dish in hand without a job is not put on the stack. A dish in hand with a job
            // takes the swapped-out entry's index, so the order of the others is kept.
            if (put.Task != null)
            {
                Stacked.Insert(idx, put);
                Prepare(put);
            }
            // Colliders and rigidbody are restored before the hands take the dish over.
            Release(next);
            MealView.CurrentPlayerTask = next.Task;
            MealView.CurrentPlayerCancelCountdown = next.Countdown;
            // Let the hands take the dish.
            if (hands != null && next.View != null)
                hands.StartHoldingMeal(next.View);
            // This cooldown is checked by OnServeQuery.
            nextSwapAllowed = Time.unscaledTime + 0.5f;
            FlashUntil = Time.unscaledTime + 0.8f;
            Log("swapped in " + next.Label + " for the customer in front of the player (stacked now: " + Stacked.Count + ")");
        }

        #endregion

        #region promotion (sending the game after the next dish)

        // Once the hands have been free for NextDishDelaySeconds, the first
        // stacked dish goes into them.
        void PromoteWhenFree()
        {
            if (Stacked.Count == 0) { freeSince = -1; return; }
            var hands = LocalHands();
            if (hands == null) return;
            // The hands count as free only with no tray held, no meal animation playing and no
            // player job. Any of these resets the wait.
            if (hands.IsHoldingTray || hands.IsPlayingMealAnimation || MealView.CurrentPlayerTask != null)
            { freeSince = -1; return; }
            if (freeSince < 0) freeSince = Time.unscaledTime;
            // For example, with NextDishDelaySeconds at 0.5, promotion happens on the first frame
            // at least 0.5 s after the hands became free.
            if (Time.unscaledTime - freeSince < DishQueuePlugin.NextDishDelaySeconds.Value) return;

            var next = Stacked[0];
            Stacked.RemoveAt(0);
            Release(next);

            MealView.CurrentPlayerTask = next.Task;
            MealView.CurrentPlayerCancelCountdown = next.Countdown;
            if (next.View != null)
                hands.StartHoldingMeal(next.View);
            // The result is checked once, 0.4 s later, to give the hands animation time to run.
            verifyAt = Time.unscaledTime + 0.4f;
            verifyLabel = next.Label;
            FlashUntil = Time.unscaledTime + 1.2f;
            Log("next dish into hands: " + next.Label + " (" + Stacked.Count + " still stacked)");
            freeSince = -1;
        }

        // Log once whether the promoted dish really ended up in the hands.
        void VerifyPromotion()
        {
            // A verifyAt below zero means no check is pending.
            if (verifyAt < 0f || Time.unscaledTime < verifyAt) return;
            verifyAt = -1f;
            var hands = LocalHands();
            var inHands = hands != null && hands.IsHoldingTray;
            Log("check after moving " + verifyLabel + " into hands: holding=" + inHands
                + " playerJob=" + (MealView.CurrentPlayerTask != null)
                + (inHands ? "  -> it worked" : "  -> the hands did not take it"));
        }

        #endregion

        #region safety

        void DropObsolete()
        {
            for (var i = Stacked.Count - 1; i >= 0; i--)
            {
                var s = Stacked[i];
                // A dish stacked without its model (View never set) is not gone.
                var gone = s.View is not null && (s.View == null || s.View.gameObject == null);
                var obsolete = false;
                try { obsolete = s.Task == null || s.Task.IsObsolete; } catch { }
                if (!gone && !obsolete) continue;
                Stacked.RemoveAt(i);
                // Only a model that still exists is restored and unparented. The entry's job is
                // dropped either way.
                if (!gone && s.View != null)
                {
                    Release(s);
                    s.View.transform.SetParent(null, true);
                }
                Notify(s.Label + " is no longer wanted");
                Log("dropped stacked " + s.Label + ": " + (gone ? "the dish no longer exists" : "its customer is gone"));
            }
        }

        void DropAll(string why)
        {
            Log("letting go of " + Stacked.Count + " stacked dish(es): " + why);
            foreach (var s in Stacked)
            {
                // Entries without a model are simply cleared along with their jobs.
                if (s.View == null) continue;
                Release(s);
                s.View.transform.SetParent(null, true);
            }
            Stacked.Clear();
        }

        // Before the game writes its save: only the dish in hand is part of
        // the game's own state, so warn about the stacked ones.
        internal void BeforeSave()
        {
            if (Stacked.Count == 0) return;
            DishQueuePlugin.Logger.LogWarning("the game is saving while " + Stacked.Count
                + " extra dish(es) are stacked; only the dish in hand is part of the game's own state");
            Notify("Saving with " + Stacked.Count + " stacked dish(es)");
        }

        // Verbose-only, capped: notes a sped-up hands animation (how many
        // steps it finished in, and whether it still ran after the cap).
        internal void NoteFastTray(string sequence, int steps, bool stillRunning)
        {
            // At most 20 notes are logged for the lifetime of this component.
            if (!DishQueuePlugin.VerboseLog.Value || fastTrayLogs >= 20) return;
            fastTrayLogs++;
            var name = sequence.Contains("Start") ? "take-dish" : sequence.Contains("Stop") ? "put-down" : sequence;
            Log("sped up the " + name + " animation: finished in " + steps + " extra step(s)"
                + (stillRunning ? " (still running after the cap)" : ""));
        }

        // Verbose-only: logs a game call while dishes are stacked or an extra
        // pickup is running.
        internal void NoteGameCall(string what)
        {
            if (!DishQueuePlugin.VerboseLog.Value) return;
            if (Stacked.Count > 0 || InStackPickup)
                DishQueuePlugin.Logger.LogInfo("game called " + what + (InStackPickup ? " during an extra pickup" : "")
                    + " (stacked: " + Stacked.Count + ")");
        }

        #endregion

        #region carried dish handling

        void Prepare(Carried c)
        {
            // Prepared makes this idempotent. Release only undoes entries that were prepared.
            if (c.View == null || c.Prepared) return;
            // Parked dishes must not collide with anything.
            c.Colliders = c.View.GetComponentsInChildren<Collider>(true);
            c.ColliderWasEnabled = new bool[c.Colliders.Length];
            for (var i = 0; i < c.Colliders.Length; i++)
            {
                c.ColliderWasEnabled[i] = c.Colliders[i].enabled;
                c.Colliders[i].enabled = false;
            }
            var rb = c.View.GetComponent<Rigidbody>();
            c.HadBody = rb != null;
            if (rb != null)
            {
                c.WasKinematic = rb.isKinematic;
                rb.isKinematic = true;
            }
            // Parent to the player character so the dish moves along.
            PlayerManager pm;
            if (Singleton<PlayerManager>.InstanceExist(out pm) && pm.LocalPlayer != null && pm.LocalPlayer.Character != null)
                c.View.transform.SetParent(pm.LocalPlayer.Character.transform, true);
            c.Prepared = true;
        }

        // Undo Prepare: the colliders and the rigidbody as they were.
        void Release(Carried c)
        {
            if (!c.Prepared) return;
            for (var i = 0; i < c.Colliders.Length; i++)
                c.Colliders[i].enabled = c.ColliderWasEnabled[i];
            // The rigidbody is looked up again rather than stored, and it is only restored if one
            // existed at Prepare time.
            var rb = c.HadBody ? c.View.GetComponent<Rigidbody>() : null;
            if (rb != null) rb.isKinematic = c.WasKinematic;
            c.Prepared = false;
        }

        /// <summary>Align the stacked dishes with the tray every frame.</summary>
        void LayoutStack()
        {
            if (Stacked.Count == 0) return;
            var hands = LocalHands();
            var tray = hands != null && hands.tray != null && hands.tray.activeInHierarchy ? hands.tray.transform : null;
            Vector3 center;
            float topY;
            Vector3 fwd;
            var held = tray != null ? HeldView() : null;
            Bounds hb;
            // The stack sits on top of the held dish's render bounds. Without a held dish it sits
            // 1 cm above the tray, and without a tray it falls back to the camera.
            if (held != null && TryGetBounds(held.gameObject, out hb))
            {
                center = hb.center;
                topY = hb.max.y;
                fwd = tray.forward;
            }
            else if (tray != null)
            {
                center = tray.position;
                topY = tray.position.y + 0.01f;
                fwd = tray.forward;
            }
            else
            {
                // Fallback: in front of the camera.
                var cam = Camera.main;
                if (cam == null) return;
                center = cam.transform.position + cam.transform.forward * 0.55f - cam.transform.up * 0.45f;
                topY = center.y;
                fwd = cam.transform.forward;
            }
            // Forward is flattened so stacked dishes stay upright. Looking straight up or down
            // gives a near-zero vector, and world forward is used instead.
            fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;

            var y = topY;
            for (var i = 0; i < Stacked.Count; i++)
            {
                var c = Stacked[i];
                if (c.View == null) continue;
                var t = c.View.transform;
                t.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                t.position = new Vector3(center.x, y, center.z);
                Bounds b;
                if (!TryGetBounds(c.View.gameObject, out b))
                {
                    // A dish with no visible renderer is left at the centre and advances the stack
                    // by a fixed 5 cm.
                    y += 0.05f;
                    continue;
                }
                // The dish is first set at the centre, and then its measured bounds shift it so
                // its bottom sits StackGap above y, centred in x and z. For example, topY 1.000
                // and two dishes 0.05 tall: the first spans 1.004 to 1.054, and the second starts
                // at 1.058.
                var delta = new Vector3(center.x - b.center.x, y - b.min.y + StackGap, center.z - b.center.z);
                t.position += delta;
                // Renderer bounds are already in world units, so their height is used directly.
                y += b.size.y + StackGap;   // world size: no lossy-scale math
            }
        }

        static bool TryGetBounds(GameObject go, out Bounds bounds)
        {
            bounds = new Bounds();
            var found = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                // Disabled renderers and particle renderers are left out. Inactive children are
                // excluded by the `false` argument.
                if (r == null || !r.enabled || r.TryCast<ParticleSystemRenderer>() != null) continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return found;
        }

        #endregion

        #region game references

        PlayerHandsAnimator LocalHands()
        {
            // Unity's null check also fails for a destroyed component, so the hands are looked up
            // again after the character is rebuilt.
            if (cachedHands != null) return cachedHands;
            PlayerManager pm;
            if (!Singleton<PlayerManager>.InstanceExist(out pm) || pm.LocalPlayer == null || pm.LocalPlayer.Character == null) return null;
            cachedHands = pm.LocalPlayer.Character.GetComponentInChildren<PlayerHandsAnimator>(true);
            return cachedHands;
        }

        MealView HeldView()
        {
            var hands = LocalHands();
            if (hands == null || hands.tray == null) return null;
            var tray = hands.tray.transform;
            for (var i = 0; i < tray.childCount; i++)
            {
                var mv = tray.GetChild(i).GetComponent<MealView>();
                // The held dish is the first tray child with a MealView that is not on the stack.
                if (mv != null && !IsStacked(mv)) return mv;
            }
            return null;
        }

        static bool IsUnder(Transform t, Transform parent)
        {
            for (var p = t; p != null; p = p.parent)
                if (p == parent) return true;
            return false;
        }

        bool IsStacked(MealView view)
        {
            for (var i = 0; i < Stacked.Count; i++)
                if (Stacked[i].View != null && Stacked[i].View.Pointer == view.Pointer) return true;
            return false;
        }

        // Label of what is in the hands right now, refreshed five times a second.
        void RefreshHeld()
        {
            if (Time.unscaledTime < nextHeldRefresh) return;
            // A 0.2 s interval means five refreshes a second.
            nextHeldRefresh = Time.unscaledTime + 0.2f;
            var hands = LocalHands();
            if (hands == null || !hands.IsHoldingTray) { heldLabel = null; return; }
            var view = HeldView();
            heldLabel = view != null ? (IsCleanupJob(MealView.CurrentPlayerTask) ? "Dirty " : "") + Pretty(view.name) : "your tray";
        }

        internal string HeldLabel { get { return heldLabel; } }

        // tray contents, for the log when the tray looks wrong after a swap
        void LogTray()
        {
            if (!DishQueuePlugin.VerboseLog.Value) return;
            var hands = LocalHands();
            if (hands == null || hands.tray == null) return;
            var names = new List<string>();
            var tray = hands.tray.transform;
            for (var i = 0; i < tray.childCount; i++) names.Add(tray.GetChild(i).name);
            Log("tray now holds: " + string.Join(", ", names) + " | player job set=" + (MealView.CurrentPlayerTask != null));
        }

        #endregion

        #region helpers

        internal void Notify(string text)
        {
            Toast = text;
            ToastUntil = Time.unscaledTime + 2.5f;
        }

        static void Log(string msg)
        {
            if (DishQueuePlugin.VerboseLog.Value) DishQueuePlugin.Logger.LogInfo(msg);
        }

        void LogError(string msg)
        {
            // Not more than one report per 5 s, so a per-frame error cannot
            // flood the log on its own.
            if (Time.unscaledTime < nextErrorLog) return;
            // Errors are capped at one every 5 s, across all three callers.
            nextErrorLog = Time.unscaledTime + 5f;
            DishQueuePlugin.Logger.LogError(msg);
        }

        internal static string Pretty(string name)
        {
            // Example: "Dish_GrilledCheese(Clone)" becomes "GrilledCheese", and the loop below
            // turns it into "Grilled Cheese".
            name = name.Replace("(Clone)", "").Replace("Variant", "").Trim();
            foreach (var p in new[] { "Dish_", "Drink_" })
                if (name.StartsWith(p)) name = name.Substring(p.Length);
            name = name.Replace('_', ' ').Replace('-', ' ').Trim();
            var sb = new StringBuilder(name.Length + 8);
            for (var i = 0; i < name.Length; i++)
            {
                // A space is inserted only at a lowercase-to-uppercase boundary, so runs of
                // capitals stay together.
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            // This collapses the double spaces left by the replacements above.
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), " {2,}", " ");
        }

        #endregion

        internal class Carried
        {
            public MealView View;              // the dish model (null if it could not be taken over)
            public StaffTaskQueue.StaffTask Task;
            public string Label;
            /// <summary>
            /// Copied with the job and written back when the job returns to the hands.
            /// </summary>
            public float Countdown;            // CurrentPlayerCancelCountdown
            public Collider[] Colliders;
            public bool[] ColliderWasEnabled;
            public bool HadBody;
            public bool WasKinematic;
            public bool Prepared;
        }
    }
}
