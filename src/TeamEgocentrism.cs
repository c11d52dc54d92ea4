/*
 * Replaces the LunarSun item transformation with a shared-pool version. Tick counts down the
 * game's own interval while the pool holds LunarSun and at least one pet is alive. It then
 * converts the entire stack of one random eligible pooled item into LunarSun through
 * SharedInventory. A Harmony prefix skips the game's per-body transform for lemurians whose
 * controller SharedInventory owns, so pooled companions change items only through Tick. Restore
 * reloads a saved countdown.
 */
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Linq;
using UnityEngine;

namespace MelraBex;

internal static class TeamEgocentrism
{
    static readonly Type Behavior = AccessTools.TypeByName("RoR2.LunarSunBehavior");
    /// <summary>
    /// The interval is read from the game's static secondsPerTransform, so it matches the vanilla
    /// timing.
    /// </summary>
    static readonly float Interval = (float)AccessTools.Field(Behavior, "secondsPerTransform").GetValue(null);

    internal static float Remaining = Interval;

    /// <summary>
    /// A null or NaN value restarts the full interval. Other values are clamped, e.g. 100 with a
    /// 60-second interval becomes 60.
    /// </summary>
    internal static void Restore(float? remaining) =>
        Remaining = remaining.HasValue && !float.IsNaN(remaining.Value) ? Mathf.Clamp(remaining.Value, 0f, Interval) : Interval;

    internal static void Tick(float elapsed)
    {
        Inventory pool = SharedInventory.Pool;
        ItemDef ego = DLC1Content.Items.LunarSun;
        if (!pool || !ego || Run.instance.isRunStopwatchPaused || pool.GetItemCountPermanent(ego.itemIndex) <= 0 || PetRegistry.LivingCount == 0) return;
        Remaining -= elapsed;
        if (Remaining > 0f) return;
        // Reset before picking, so a pass that finds no candidates still waits a full interval
        // before the next try.
        Remaining = Interval;
        ItemIndex[] candidates = pool.itemAcquisitionOrder.Where(index =>
        {
            ItemDef item = ItemCatalog.GetItemDef(index);
            return index != ego.itemIndex && item && item.tier != ItemTier.NoTier && item.canRemove
                && !item.ContainsTag(ItemTag.CannotCopy) && pool.GetItemCountPermanent(index) > 0;
        }).ToArray();
        if (candidates.Length == 0) return;
        ItemIndex victim = candidates[UnityEngine.Random.Range(0, candidates.Length)];
        int count = pool.GetItemCountPermanent(victim);
        // The whole permanent stack of the chosen item is converted, marked and flushed to sync
        // the pool.
        SharedInventory.Absorb(ItemCatalog.GetItemDef(victim).name, count, ego.name);
        SharedInventory.Mark(victim);
        SharedInventory.Mark(ego.itemIndex);
        SharedInventory.Flush();
    }

    [HarmonyPatch]
    static class ReplacePersonalTransformation
    {
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(Behavior, "TransformItem");

        /// <summary>
        /// Returning false skips the game's TransformItem, which happens only for bodies whose
        /// master has a controller SharedInventory owns.
        /// </summary>
        static bool Prefix(Component __instance)
        {
            CharacterBody body = __instance.GetComponent<CharacterBody>();
            return !body || !body.master || !body.master.TryGetComponent(out DevotedLemurianController controller) || !SharedInventory.Owns(controller);
        }
    }
}
