/*
 * Adds a free printer variant that is paid for with items from SharedInventory.Pool instead of
 * with money. LoadPrefabs clones the four source printers, and BeginPopulation and EndPopulation
 * bracket stage population so that the Spawn patch can swap at most one printer card per stage for
 * its clone. On the server, the Start patch rerolls each variant's output until it is a valid
 * item. The purchase patches then route a player's use through Open, which fills the picker with
 * items of the same tier. Select checks the choice again before calling SharedInventory.TryPrint.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates.VoidInfestor;

namespace MelraBex;

internal sealed class FlockPrinter : MonoBehaviour
{
    /// <summary>
    /// Each name yields one source prefab and one clone, in this order.
    /// </summary>
    private static readonly string[] PrinterNames =
        ["Duplicator", "DuplicatorLarge", "DuplicatorMilitary", "DuplicatorWild"];

    /// <summary>
    /// Source prefab to clone, filled by LoadPrefabs; ReplacePrinter uses the keys to recognise
    /// printer spawn cards.
    /// </summary>
    private static readonly Dictionary<GameObject, GameObject> Variants = new();
    /// <summary>
    /// Null outside BeginPopulation and EndPopulation, which makes ReplacePrinter leave every spawn
    /// alone.
    /// </summary>
    private static Xoroshiro128Plus? stageRng;
    /// <summary>
    /// Set only after a swapped spawn succeeds, so each population window places at most one
    /// variant.
    /// </summary>
    private static bool replacedThisStage;
    /// <summary>
    /// Output seen when the picker opened; Select refuses the choice if the terminal's output has
    /// changed since.
    /// </summary>
    private PickupIndex openedOutput = PickupIndex.none;
    /// <summary>
    /// Player master that opened the picker, or null; Select requires the prompt's participant to
    /// equal it.
    /// </summary>
    private CharacterMaster? participant;
    private readonly OperationGate operation = new();

    /// <summary>
    /// Coroutine that uses the egg's picker as a template, so nothing is added if the egg has none.
    /// It yields on each Addressables handle before reading Result, and logs and skips failed
    /// loads.
    /// </summary>
    internal static IEnumerator LoadPrefabs(GameObject egg, List<GameObject> prefabs)
    {
        if (!egg.TryGetComponent<PickupPickerController>(out var eggPicker)) yield break;
        foreach (string name in PrinterNames)
        {
            var handle = Addressables.LoadAssetAsync<GameObject>($"RoR2/Base/{name}/{name}.prefab");
            yield return handle;

            var source = handle.Result;
            if (!source) { Plugin.Log($"Could not load flock printer source {name}"); continue; }
            GameObject printer = PrefabAPI.InstantiateClone(source, $"MelraBexFlock{name}", false);
            // The purchase itself costs nothing; payment is taken later through TryPrint.
            printer.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            printer.AddComponent<FlockPrinter>();
            var picker = printer.AddComponent<PickupPickerController>();
            picker.panelPrefab = eggPicker.panelPrefab;
            picker.cutoffDistance = eggPicker.cutoffDistance;
            // Remote-operation use is also rejected by GetInteractability, so both layers agree.
            picker.allowRemoteOpInteraction = false;
            picker.canUseRentalItems = false;
            picker.canUseTemporaryItems = false;
            SpecialTextures.Apply(printer, false);
            prefabs.Add(printer);
            Variants.Add(source, printer);
        }
    }

    internal static void BeginPopulation()
    {
        replacedThisStage = false;
        // Seed XOR clear count XOR a constant, so the rolls differ per stage but repeat for the
        // same run seed and stage.
        stageRng = new Xoroshiro128Plus(Run.instance.seed ^ (ulong)Run.instance.stageClearCount ^ 987335ul);
    }
    internal static void EndPopulation() => stageRng = null;

    [HarmonyPatch(typeof(InteractableSpawnCard), "Spawn")]
    private static class ReplacePrinter
    {
        /// <summary>
        /// The roll is evaluated last, so thanks to short-circuiting the RNG only advances for
        /// matching printer cards on an unfilled stage. With nextNormalizedFloat in [0,1), a value
        /// below 0.10 swaps; for example, 0.07 swaps and 0.42 does not. The shared card's prefab is
        /// replaced and the original is kept in __state.
        /// </summary>
        private static void Prefix(InteractableSpawnCard __instance, out GameObject? __state)
        {
            __state = null;
            if (!NetworkServer.active || stageRng == null || replacedThisStage || !__instance.prefab ||
                !Variants.TryGetValue(__instance.prefab, out GameObject replacement) ||
                stageRng.nextNormalizedFloat >= 0.10f) return;
            __state = __instance.prefab;
            __instance.prefab = replacement;
        }

        private static void Postfix(ref SpawnCard.SpawnResult result, GameObject? __state)
        {
            // A failed placement leaves the flag clear, so a later printer card can roll again.
            if (__state && result.success) replacedThisStage = true;
        }

        private static void Finalizer(InteractableSpawnCard __instance, GameObject? __state)
        {
            // Runs even if Spawn threw, so the card never keeps pointing at the clone for later
            // spawns.
            if (__state) __instance.prefab = __state;
        }
    }

    [HarmonyPatch(typeof(ShopTerminalBehavior), "Start")]
    private static class VerifyOutput
    {
        private static void Postfix(ShopTerminalBehavior __instance)
        {
            if (!NetworkServer.active || !__instance.GetComponent<FlockPrinter>()) return;
            // Up to 16 rerolls; if the output is still invalid, the picker is made unavailable,
            // which GetInteractability reports as Disabled.
            for (int attempt = 0; attempt < 16 && !ValidItem(ItemFor(__instance.CurrentPickup().pickupIndex)); attempt++)
                __instance.GenerateNewPickupServer();
            if (!ValidItem(ItemFor(__instance.CurrentPickup().pickupIndex)))
                __instance.GetComponent<PickupPickerController>().SetAvailable(false);
        }
    }

    private static ItemDef? ItemFor(PickupIndex index)
    {
        PickupDef? pickup = PickupCatalog.GetPickupDef(index);
        // Null for a missing pickup definition or for pickups that carry no item index.
        return pickup == null || pickup.itemIndex == ItemIndex.None ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
    }

    /// <summary>
    /// Payment and output must be removable, visible, not interactable- or world-unique-tagged, and
    /// not restricted by EggItemTiers.
    /// </summary>
    private static bool ValidItem(ItemDef? item) => item && item.canRemove && !item.hidden &&
        !item.ContainsTag(ItemTag.InteractableRelated) && !item.ContainsTag(ItemTag.WorldUnique) &&
        !EggItemTiers.IsRestricted(item.itemIndex);

    [HarmonyPatch(typeof(PurchaseInteraction), nameof(PurchaseInteraction.GetInteractability))]
    private static class InteractabilityRedirect
    {
        private static bool Prefix(PurchaseInteraction __instance, Interactor activator,
            ref Interactability __result)
        {
            // Other purchase interactions fall through to the original method; for variants it is
            // skipped.
            if (!__instance.TryGetComponent(out FlockPrinter printer)) return true;
            __result = printer.GetInteractability(activator);
            return false;
        }
    }

    [HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.GetInteractability))]
    private static class SuppressSecondInteraction
    {
        private static void Postfix(PickupPickerController __instance, ref Interactability __result)
        {
            // The picker's own interaction is disabled, so only the PurchaseInteraction path can
            // open it.
            if (__instance.GetComponent<FlockPrinter>()) __result = Interactability.Disabled;
        }
    }

    private Interactability GetInteractability(Interactor activator)
    {
        if (!activator || activator.isRemoteOp || !GetComponent<PickupPickerController>().available)
            return Interactability.Disabled;
        // ConditionsNotMet while another participant holds the prompt.
        return GetComponent<NetworkUIPromptController>().inUse ? Interactability.ConditionsNotMet :
            Interactability.Available;
    }

    [HarmonyPatch(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin))]
    private static class OpenPicker
    {
        private static bool Prefix(PurchaseInteraction __instance, Interactor activator)
        {
            // Variants always skip the original, so the vanilla purchase never runs; clients do
            // nothing here.
            if (!__instance.TryGetComponent(out FlockPrinter printer)) return true;
            if (NetworkServer.active && printer.GetInteractability(activator) == Interactability.Available)
            {
                printer.Open(activator);
                // The prompt participant is only set when Open found a living, player-controlled
                // activator.
                if (printer.participant)
                    __instance.GetComponent<NetworkUIPromptController>().SetParticipantMaster(printer.participant);
            }
            return false;
        }
    }

    private void Open(Interactor activator)
    {
        var activatorBody = activator.GetComponent<CharacterBody>();
        // A dead or non-player activator gets null, which leaves the option list empty.
        participant = activatorBody && activatorBody.isPlayerControlled && activatorBody.healthComponent.alive ? activatorBody.master : null;
        openedOutput = GetComponent<ShopTerminalBehavior>().CurrentPickup().pickupIndex;
        ItemDef? output = ItemFor(openedOutput);
        Inventory? pool = SharedInventory.Pool;
        var options = new List<PickupPickerController.Option>();
        // Without a participant, pool or valid output, an empty array is still sent, which clears
        // earlier options. For example, with a white output and a pool holding two other whites
        // and one green, only the two whites are listed, and only those with a positive permanent
        // count and at least one contribution.
        if (participant && pool && ValidItem(output))
        {
            foreach (ItemIndex id in pool.itemAcquisitionOrder)
            {
                ItemDef? input = ItemCatalog.GetItemDef(id);
                if (!ValidPayment(input, output) || pool.GetItemCountPermanent(id) <= 0 ||
                    !SharedInventory.Contributions(input!.name).Any()) continue;
                PickupIndex pickup = PickupCatalog.FindPickupIndex(id);
                if (pickup != PickupIndex.none)
                    options.Add(new PickupPickerController.Option { available = true, pickup = new UniquePickup(pickup) });
            }
        }
        GetComponent<PickupPickerController>().SetOptionsServer(options.ToArray());
    }

    /// <summary>
    /// Matching tier is required, and input != output stops an item from paying for itself.
    /// </summary>
    private static bool ValidPayment(ItemDef? input, ItemDef? output) =>
        ValidItem(input) && ValidItem(output) && input != output && input.tier == output.tier;

    [HarmonyPatch(typeof(PurchaseInteraction), nameof(PurchaseInteraction.GetContextString))]
    private static class Context
    {
        private static bool Prefix(PurchaseInteraction __instance, ref string? __result)
        {
            if (!__instance.TryGetComponent(out FlockPrinter printer)) return true;
            ItemDef? output = ItemFor(printer.GetComponent<ShopTerminalBehavior>().CurrentPickup().pickupIndex);
            // Settings.Text receives an English and a Russian variant; without a valid output the
            // generic name is shown.
            __result = output ? Settings.Text($"Print for the flock: {Language.GetString(output.nameToken)}",
                $"Печатать для стаи: {Language.GetString(output.nameToken)}") :
                Settings.Text("Flock printer", "Принтер стаи");
            return false;
        }
    }

    [HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.HandlePickupSelected))]
    private static class Selection
    {
        private static bool Prefix(PickupPickerController __instance, int choiceIndex)
        {
            // Only the server intercepts; on clients the original handler runs.
            if (!NetworkServer.active || !__instance.TryGetComponent(out FlockPrinter printer)) return true;
            printer.Select(__instance, choiceIndex);
            return false;
        }
    }

    private void Select(PickupPickerController picker, int choice)
    {
        var prompt = GetComponent<NetworkUIPromptController>();
        CharacterMaster? master = prompt.currentParticipantMaster;
        CharacterBody? masterBody = master ? master.GetBody() : null;
        // The gate, participant, range and availability checks must all pass. The uint cast turns
        // a negative choice into a huge value, so -1 fails the length check.
        if (operation.Pending || master != participant || !InteractionOperation.ValidParticipant(picker, masterBody) ||
            (uint)choice >= picker.options.Length || !picker.options[choice].available) return;
        PickupIndex outputPickup = GetComponent<ShopTerminalBehavior>().CurrentPickup().pickupIndex;
        if (outputPickup != openedOutput) return;
        ItemDef? input = ItemFor(picker.options[choice].pickup.pickupIndex);
        ItemDef? output = ItemFor(outputPickup);
        if (!ValidPayment(input, output)) return;
        // TryBegin is reached only after every check passes, and finally always releases the gate,
        // even if TryPrint throws.
        if (!operation.TryBegin()) return;
        try
        {
            if (SharedInventory.TryPrint(input, output, master))
            {
                // Only a successful print closes the prompt; on failure the participant stays so
                // they can choose again.
                participant = null;
                prompt.ClearParticipant();
            }
        }
        finally { operation.Finish(); }
    }
}
