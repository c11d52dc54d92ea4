/*
 * Harmony patch on PickupPickerController.GetGeneratedOptionsFromInteractor that changes option
 * generation only for pickers carrying a LemurianEggController. Prefix saves the picker's
 * forceAllowedTiers in __state and widens it with Tier2 and Tier3 before the original runs.
 * Postfix then strips options whose item IsRestricted rejects. Finalizer runs last, even if
 * generation throws, and puts the saved array back, so the widening never outlives one call.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MelraBex;

[HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.GetGeneratedOptionsFromInteractor))]
internal static class EggItemTiers {
    private const ItemTier HallowedTier = (ItemTier)11;
    private static readonly ItemTier[] ExtraTiers = { ItemTier.Tier2, ItemTier.Tier3 };
    private static readonly HashSet<string> RestrictedItems = new() {
        CommonShit.Compat.Names.ShatteringJustice, CommonShit.Compat.Names.AqueductAegis
    };
    private static readonly HashSet<string> AllowedHallowedItems = new() { "ShatteringJustice" };
    /// <summary>
    /// False when the item has no definition; true for a name in RestrictedItems, or for any item
    /// of HallowedTier whose name is not in AllowedHallowedItems.
    /// </summary>
    internal static bool IsRestricted(ItemIndex index) {
        var definition = ItemCatalog.GetItemDef(index);
        return definition && (RestrictedItems.Contains(definition.name)
            || definition.tier == HallowedTier && !AllowedHallowedItems.Contains(definition.name));
    }
    private static void Postfix(PickupPickerController __instance, List<PickupPickerController.Option> __result) {
        if (__result is null || !__instance.GetComponent<LemurianEggController>()) return;
        __result.RemoveAll(option => PickupCatalog.GetPickupDef(option.pickup.pickupIndex) is PickupDef definition && IsRestricted(definition.itemIndex));
    }
    private static void Prefix(PickupPickerController __instance, out ItemTierDef[] __state) {
        __state = __instance.forceAllowedTiers;
        if (!__instance.GetComponent<LemurianEggController>()) return;
        // A null array is treated as empty, Where drops tiers with no loaded def, and Distinct
        // keeps a tier that was already allowed from appearing twice.
        __instance.forceAllowedTiers = (__state ?? Array.Empty<ItemTierDef>())
            .Concat(ExtraTiers.Select(ItemTierCatalog.GetItemTierDef).Where(tier => tier)).Distinct().ToArray();
    }
    /// <summary>
    /// Returning __exception rethrows whatever the original threw, and null when it succeeded.
    /// </summary>
    private static Exception Finalizer(PickupPickerController __instance, ItemTierDef[] __state, Exception __exception) {
        __instance.forceAllowedTiers = __state;
        return __exception;
    }
}
