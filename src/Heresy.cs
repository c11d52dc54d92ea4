/*
 * Harmony patches that stop boss-bodied devoted followers from turning into the Heretic and give
 * AI drivers to devoted followers that do become it. A transpiler reroutes the game's Heretic
 * target lookup inside CharacterMaster.OnInventoryChanged through TransformationTarget, and a
 * postfix on OnBodyStart applies companion drivers. CheckTransformation re-invokes
 * OnInventoryChanged for a master holding all four replacement items, so the game's own
 * transformation code runs.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;

internal static class Heresy {
    private static BodyIndex HereticBody => RoR2Content.BodyPrefabs.HereticBody.bodyIndex;

    [HarmonyPatch(typeof(CharacterMaster), "OnInventoryChanged")]
    private static class PreserveBossForm {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var target = AccessTools.Method(AccessTools.Inner(typeof(BodyCatalog), "SpecialCases"), "HereticBody");
            MethodInfo replacement = AccessTools.Method(typeof(PreserveBossForm), nameof(TransformationTarget));
            foreach (var instruction in instructions) {
                if (!instruction.Calls(target)) { yield return instruction; continue; }
                // OnInventoryChanged is an instance method, so argument 0 is the master. Moving
                // labels and exception blocks onto this load keeps jumps that targeted the old
                // call landing here.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new(OpCodes.Call, replacement);
            }
        }
        /// <summary>
        /// Yields the master's current body index, so no transformation happens, only when its
        /// prefab is a boss body and that body is devoted; every other master still gets the
        /// Heretic body.
        /// </summary>
        private static BodyIndex TransformationTarget(CharacterMaster master) =>
            !BossEgg.IsBossBody(master.bodyPrefab) || !Followers.IsDevoted(master.GetBody()) ? HereticBody : master.GetBody().bodyIndex;
    }

    [HarmonyPatch(typeof(CharacterMaster), "OnBodyStart")]
    private static class HereticAI {
        private static void Postfix(CharacterMaster __instance, CharacterBody body) {
            // Runs only on the server, and only for a devoted body that is already the Heretic.
            if (NetworkServer.active && body.bodyIndex == HereticBody && Followers.IsDevoted(body))
                Companions.ApplyDrivers(__instance, BodyCatalog.GetBodyPrefab(body.bodyIndex));
        }
    }

    internal static bool IsHeresyItem(ItemIndex index) =>
        index == RoR2Content.Items.LunarPrimaryReplacement.itemIndex
        || index == RoR2Content.Items.LunarSecondaryReplacement.itemIndex
        || index == RoR2Content.Items.LunarUtilityReplacement.itemIndex
        || index == RoR2Content.Items.LunarSpecialReplacement.itemIndex;
    internal static void CheckTransformation(CharacterMaster master, CharacterBody body) {
        // Skips masters already in Heretic form and boss-bodied masters, which
        // TransformationTarget would leave unchanged anyway.
        if (body.bodyIndex == HereticBody || BossEgg.IsBossBody(master.bodyPrefab)) return;
        var inventory = master.inventory;
        if (inventory && inventory.GetItemCountEffective(RoR2Content.Items.LunarPrimaryReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarSecondaryReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarUtilityReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarSpecialReplacement.itemIndex) > 0)
            OnInventoryChanged.Invoke(master);
    }
    /// <summary>
    /// Bound once as an open-instance delegate, so the master is passed as the first argument.
    /// </summary>
    private static readonly System.Action<CharacterMaster> OnInventoryChanged =
        AccessTools.MethodDelegate<System.Action<CharacterMaster>>(AccessTools.Method(typeof(CharacterMaster), "OnInventoryChanged"));
}
