/*
 * Server-side checks and a refund helper for item payments at a pickup picker.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;
internal static class InteractionOperation {
    /// <summary>
    /// The body must be the live current body of the prompt's current participant, no save may be
    /// loading, and its aim origin must lie within cutoffDistance; squared lengths are compared.
    /// </summary>
    internal static bool ValidParticipant(PickupPickerController picker, CharacterBody body) =>
        NetworkServer.active && Run.instance && !ProperSave.Loading.IsLoading && picker && picker.available && body && body.isPlayerControlled
        && body.healthComponent && body.healthComponent.alive && body.master && body.master.GetBody() == body && body.inputBank
        && picker.TryGetComponent<NetworkUIPromptController>(out var prompt) && prompt.currentParticipantMaster == body.master
        && (body.inputBank.aimOrigin - picker.transform.position).sqrMagnitude <= picker.cutoffDistance * picker.cutoffDistance;
    /// <summary>
    /// Both the permanent and the effective count must be positive for a payment to go through.
    /// </summary>
    internal static bool CanPay(CharacterBody body, ItemIndex item) =>
        body && body.inventory && body.inventory.GetItemCountPermanent(item) > 0 && body.inventory.GetItemCountEffective(item) > 0;
    internal static void Refund(CharacterMaster owner, ItemIndex item, Run run, Vector3 position) {
        // Nothing is refunded once the run that took the payment has ended or been replaced.
        if (!run || Run.instance != run) return;
        if (owner && owner.inventory) owner.inventory.GiveItemPermanent(item, 1);
        else {
            var pickup = PickupCatalog.FindPickupIndex(item);
            // Without an owner inventory, the item drops as a droplet launched upward from
            // position.
            if (pickup != PickupIndex.none) PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), position, Vector3.up * 12f, false);
        }
    }
}
