using HarmonyLib;
using Nivalis;
using Nivalis.GhostSystem;
using Nivalis.GhostSystem.CustomerLoop;

namespace NivalisDishQueue;

/// <summary>
/// The whole integration with the game is here: which code paths the mod hooks, and
/// what it does in each one. Each nested patch class is applied on its own, so one failing
/// patch does not take the others down.
/// </summary>
internal static class Patches
{
    /// <summary>
    /// Each nested class carrying [HarmonyPatch] is patched on its own. A failure is logged, and
    /// the remaining classes are still applied.
    /// </summary>
    public static void ApplyAll(Harmony harmony)
    {
        foreach (var t in typeof(Patches).GetNestedTypes(
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
            {
                continue;
            }

            try
            {
                harmony.CreateClassProcessor(t).Patch();
                DishQueuePlugin.Logger.LogInfo("patch applied: " + t.Name);
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("patch FAILED: " + t.Name + ": " + ex.Message);
            }
        }
    }

    private static QueueRunner? Runner => QueueRunner.Instance;

    /// <summary>
    /// Lifts the one-dish-in-hand rule: when the game refuses the interaction and the queue
    /// says the restriction can be lifted for this meal, the interaction is allowed.
    /// </summary>
    [HarmonyPatch(typeof(MealView), nameof(MealView.CanInteract))]
    private static class LiftHandsFull
    {
        private static void Postfix(MealView __instance, ref bool __result)
        {
            // Only a refusal is revised, so the mod never refuses what the game allows.
            if (__result)
            {
                return; // already allowed
            }

            try
            {
                if (Runner != null && Runner.ShouldLiftRestriction(__instance))
                {
                    __result = true;
                }
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("CanInteract hook failed: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(MealView), nameof(MealView.DoInteraction))]
    private static class Pickup
    {
        private static bool Prefix(MealView __instance)
        {
            try
            {
                // Harmony runs the Postfix even when this returns false, so AfterPickup also
                // follows a skipped pickup.
                return Runner == null || Runner.BeforePickup(__instance); // false skips the game's original pickup
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("pickup prefix failed: " + ex);
                // On error the game's own pickup runs.
                return true;
            }
        }

        private static void Postfix(MealView __instance)
        {
            try
            {
                Runner?.AfterPickup(__instance);
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("pickup postfix failed: " + ex);
            }
        }
    }

    // The game's serving and cleanup cancels: recorded for the queue, and blocked while an
    // extra pickup is in progress.
    [HarmonyPatch(typeof(MealView), nameof(MealView.CancelPlayerServing))]
    private static class GuardCancel
    {
        private static bool Prefix()
        {
            try
            {
                if (Runner == null)
                {
                    return true;
                }

                // Recorded before the block check, so blocked calls are noted too.
                Runner.NoteGameCall("CancelPlayerServing");
                if (Runner.InStackPickup)
                {
                    DishQueuePlugin.Logger.LogInfo("blocked CancelPlayerServing during an extra pickup");
                    // false skips the game's cancel entirely.
                    return false;
                }
            }
            catch (System.Exception)
            {
            }

            // Reached also after an exception, so a failing hook lets the game's cancel run.
            return true;
        }
    }

    [HarmonyPatch(typeof(MealView), nameof(MealView.CancelPlayerCleanup))]
    private static class GuardCancelCleanup
    {
        private static bool Prefix()
        {
            try
            {
                if (Runner == null)
                {
                    return true;
                }

                Runner.NoteGameCall("CancelPlayerCleanup");
                if (Runner.InStackPickup)
                {
                    DishQueuePlugin.Logger.LogInfo("blocked CancelPlayerCleanup during an extra pickup");
                    return false;
                }
            }
            catch (System.Exception)
            {
            }

            return true;
        }
    }

    /// <summary>
    /// Releasing the tray meals is recorded for the queue and blocked while an extra pickup
    /// is in progress.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHandsAnimator), nameof(PlayerHandsAnimator.ReleaseTrayMeals))]
    private static class GuardRelease
    {
        private static bool Prefix()
        {
            try
            {
                if (Runner == null)
                {
                    return true;
                }

                Runner.NoteGameCall("ReleaseTrayMeals");
                if (Runner.InStackPickup)
                {
                    DishQueuePlugin.Logger.LogInfo("blocked ReleaseTrayMeals during an extra pickup");
                    return false;
                }
            }
            catch (System.Exception)
            {
            }

            return true;
        }
    }

    /// <summary>
    /// The original serve check gets the first look; the queue may then revise the answer
    /// for the given customer.
    /// </summary>
    [HarmonyPatch(typeof(MealView), nameof(MealView.HasServeTaskForCustomer))]
    private static class ServeMatch
    {
        /// <summary>
        /// The parameter must be named customer, to match the original parameter that Harmony
        /// injects by name.
        /// </summary>
        private static void Postfix(Nivalis.GhostSystem.Ai.AgentGhost customer, ref bool __result)
        {
            try
            {
                Runner?.OnServeQuery(customer, ref __result);
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("serve hook failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Steps the holding-meal sequence back-to-back instead of waiting between steps, when
    /// fast tray animations are on and the Stack mode is active. On any error the option
    /// is switched off.
    /// </summary>
    [HarmonyPatch]
    private static class FastTray
    {
        /// <summary>
        /// Stops a sequence that never ends from freezing a single frame. With the cap reached,
        /// __result stays true and the game keeps stepping it.
        /// </summary>
        private const int MaxSteps = 240; // safety cap on back-to-back steps

        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Every nested type whose name contains HoldingMealSequence, so both the start and
            // stop sequences match.
            foreach (var t in typeof(PlayerHandsAnimator).GetNestedTypes(
                         System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            {
                if (!t.Name.Contains("HoldingMealSequence"))
                {
                    continue;
                }

                var m = AccessTools.Method(t, "MoveNext");
                if (m != null)
                {
                    yield return m;
                }
            }
        }

        /// <summary>
        /// The Invoke below calls the patched MoveNext again, and this flag makes that nested
        /// postfix return at once.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Sequence objects (by IL2CPP pointer) that have had their first step. The entry is
        /// removed when the sequence ends, so a reused pointer starts over.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<nint> started = new();

        private static void Postfix(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase __instance,
            ref bool __result, System.Reflection.MethodBase __originalMethod)
        {
            if (running)
            {
                return;
            }

            try
            {
                nint ptr = __instance.Pointer;
                // Checked before the option, so finished sequences leave the set even with fast
                // animations off.
                if (!__result)
                {
                    started.Remove(ptr);
                    return;
                }

                if (!DishQueuePlugin.FastTrayAnimations.Value || DishQueuePlugin.Mode.Value != PickupMode.Stack)
                {
                    return;
                }

                if (started.Add(ptr))
                {
                    return; // first step runs at the game's pace
                }

                running = true;
                int n = 0;
                while (__result && n < MaxSteps)
                {
                    // Runs the remaining steps in this frame until the sequence reports done or
                    // MaxSteps is hit.
                    __result = (bool)__originalMethod.Invoke(__instance, null)!;
                    n++;
                }

                if (!__result)
                {
                    started.Remove(ptr);
                }

                QueueRunner.Instance?.NoteFastTray(__originalMethod.DeclaringType?.Name ?? "?", n, __result);
            }
            catch (System.Exception ex)
            {
                DishQueuePlugin.Logger.LogError("fast tray animation failed, turning it off: " +
                    (ex.InnerException ?? ex).Message);
                DishQueuePlugin.FastTrayAnimations.Value = false;
            }
            finally
            {
                running = false;
            }
        }
    }

    /// <summary>
    /// Before the game's manual save and auto-save, the queue gets a chance to prepare.
    /// </summary>
    [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.Save))]
    private static class ManualSave
    {
        private static void Prefix()
        {
            // Any error is ignored so the game's save still runs.
            try { Runner?.BeforeSave(); } catch (System.Exception) { }
        }
    }

    [HarmonyPatch(typeof(SerializationManager), nameof(SerializationManager.AutoSave))]
    private static class AutoSave
    {
        private static void Prefix()
        {
            try { Runner?.BeforeSave(); } catch (System.Exception) { }
        }
    }
}
