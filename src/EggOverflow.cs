/*
 * Runs the Lemurian egg offering flow on the server: an offered item is held as a pending
 * offering, then hatches normally, goes to one of the donor's living pets when their pet limit is
 * full, or is refunded. Offer checks and records the offering in Donors, LockDonor then keeps the
 * egg's interactor fixed, and Hatch picks the outcome before SummonLemurian runs. Its Finalizer
 * rolls back if the original throws. RecordSpawn and FinishHatch attach the spawned master and
 * confirm or undo the hatch, and DestroyedEgg refunds an egg destroyed while still pending. All
 * refunds go through Refund.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API.Networking;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex
{
    internal static class EggOverflow
    {
        /// <summary>
        /// Pending state for one offered item: who paid, which item, in which run, and the master
        /// that hatched from it. Gate is begun in Offer and finished by the hatch paths or by
        /// Refund.
        /// </summary>
        private sealed class Offering
        {
            internal CharacterMaster Owner;
            internal ItemIndex Item;
            internal Run Run;
            /// <summary>
            /// Stays null until RecordSpawn; DestroyedEgg and FinishHatch read a null value here as
            /// no hatch having happened.
            /// </summary>
            internal CharacterMaster Spawned;
            internal readonly OperationGate Gate = new OperationGate();
        }

        /// <summary>
        /// Bound once to the picker's non-public GetGeneratedOptionsFromInteractor, so Offer can
        /// rebuild the option list for the actual interactor and check it alongside picker.options.
        /// </summary>
        private static readonly Func<PickupPickerController, Interactor, List<PickupPickerController.Option>> GetOptions =
            AccessTools.MethodDelegate<Func<PickupPickerController, Interactor, List<PickupPickerController.Option>>>(
                AccessTools.Method(typeof(PickupPickerController), "GetGeneratedOptionsFromInteractor"));
        /// <summary>
        /// Keys are held weakly, so this table does not keep a destroyed egg alive. Offer refuses
        /// any egg already present, so each egg has at most one Offering.
        /// </summary>
        private static readonly ConditionalWeakTable<LemurianEggController, Offering> Donors =
            new ConditionalWeakTable<LemurianEggController, Offering>();

        /// <summary>
        /// Gives the player team a twentieth of the experience still needed for the next level, at
        /// least 1. For example, current 100 and next 300 gives (300-100)/20 = 10, while a gap of
        /// 15 rounds to 0 and becomes 1.
        /// </summary>
        private static void AwardTeamExperience()
        {
            TeamManager teams = TeamManager.instance;
            if (!teams || SuppressExperience.suppressExperience) return;
            ulong current = teams.GetTeamCurrentLevelExperience(TeamIndex.Player);
            ulong next = teams.GetTeamNextLevelExperience(TeamIndex.Player);
            // The next > current check keeps the unsigned subtraction from wrapping when the team
            // is already at or past the threshold.
            if (next > current) teams.GiveTeamExperience(TeamIndex.Player, Math.Max(1UL, (next - current) / 20UL));
        }

        private static bool IsPermanent(PickupPickerController.Option option)
        {
            // An option counts only if it is available, not a rental and not decaying. The same
            // test guards picker.options, the regenerated list and the selection patch.
            return option.available && !option.pickup.isRental && option.pickup.decayValue == 0f;
        }

        [HarmonyPatch(typeof(LemurianEggController), "OnDestroy")]
        private static class DestroyedEgg
        {
            private static void Prefix(LemurianEggController __instance)
            {
                // An offering with no Spawned master means nothing hatched, so the item is
                // returned. The overflow path and FinishHatch remove the egg from Donors before
                // destroying it, so those eggs are not refunded here.
                if (NetworkServer.active && Donors.TryGetValue(__instance, out var offering) && !offering.Spawned) Refund(__instance, offering);
            }
        }

        [HarmonyPatch(typeof(PickupPickerController), "HandlePickupSelected")]
        private static class PermanentSelection
        {
            private static bool Prefix(PickupPickerController __instance, int choiceIndex)
            {
                // On the server, ordinary Lemurian eggs (boss eggs excluded) reach the original
                // handler only when the picker is available and the index is in range and points
                // at a permanent option. Clients and other pickers fall through unchanged.
                if (!NetworkServer.active || !__instance.GetComponent<LemurianEggController>() || __instance.GetComponent<BossEgg>()) return true;
                return __instance.available && choiceIndex >= 0 && choiceIndex < __instance.options.Length && IsPermanent(__instance.options[choiceIndex]);
            }
        }

        [HarmonyPatch(typeof(LemurianEggController), "OfferItem", typeof(int))]
        private static class Offer
        {
            private static bool Prefix(LemurianEggController __instance, int intPickupIndex, Interactor ___interactor)
            {
                // Returning false blocks the original OfferItem, so clients, boss eggs and eggs
                // that already hold an offering never take an item here.
                if (!NetworkServer.active || __instance.GetComponent<BossEgg>() || Donors.TryGetValue(__instance, out _)) return false;
                PickupIndex index = new PickupIndex(intPickupIndex);
                PickupDef def = PickupCatalog.GetPickupDef(index);
                PickupPickerController picker = __instance.GetComponent<PickupPickerController>();
                CharacterBody body = ___interactor ? ___interactor.GetComponent<CharacterBody>() : null;
                // Nothing is recorded unless all of these pass: a real item, a valid participant
                // who can pay, and a matching permanent option in picker.options.
                if (def == null || def.itemIndex == ItemIndex.None || !InteractionOperation.ValidParticipant(picker, body)
                    || !InteractionOperation.CanPay(body, def.itemIndex)
                    || !picker.options.Any(option => option.pickup.pickupIndex == index && IsPermanent(option)))
                    return false;
                // The list rebuilt for this interactor must also contain the pickup as a permanent
                // option; an index present only in picker.options is refused.
                List<PickupPickerController.Option> authoritative = GetOptions(picker, ___interactor);
                if (authoritative == null || !authoritative.Any(option => option.pickup.pickupIndex == index && IsPermanent(option))) return false;
                Offering offering = new Offering { Owner = body.master, Item = def.itemIndex, Run = Run.instance };
                // The gate is begun before the offering appears in Donors, so any later hatch or
                // Refund finds it already started.
                offering.Gate.TryBegin();
                Donors.Add(__instance, offering);
                return true;
            }
        }

        [HarmonyPatch(typeof(LemurianEggController), "AssignPotentialInteractor", typeof(Interactor))]
        private static class LockDonor
        {
            private static bool Prefix(LemurianEggController __instance)
            {
                // While an offering is pending the interactor is not reassigned, so Hatch still
                // sees the body that made the offer.
                return !Donors.TryGetValue(__instance, out _);
            }
        }

        [HarmonyPatch(typeof(DevotedLemurianController), "InitializeDevotedLemurian")]
        private static class RecordHatch
        {
            private static void Postfix(DevotedLemurianController __instance)
            {
                SharedInventory.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(LemurianEggController), "SummonLemurian", typeof(PickupIndex))]
        private static class Hatch
        {
            private static Exception Finalizer(LemurianEggController __instance, Exception __exception)
            {
                // Runs whether or not SummonLemurian threw. Only a thrown exception with an
                // offering still pending is handled: any spawned master is cancelled, the item
                // refunded and the egg reopened. Returning the exception lets it propagate.
                if (__exception == null || !NetworkServer.active || !Donors.TryGetValue(__instance, out var offering)) return __exception;
                SharedInventory.CancelHatch(offering.Spawned);
                Refund(__instance, offering);
                __instance.SetInteractabilityServer(true);
                return __exception;
            }

            private static bool Prefix(LemurianEggController __instance, PickupIndex pickupIndex, Interactor ___interactor)
            {
                if (!NetworkServer.active || !Donors.TryGetValue(__instance, out var offering)) return true;
                CharacterMaster donor = offering.Owner;
                // A different run, a missing donor, or a pickup other than the recorded item voids
                // the offering. The item is refunded to the recorded run and the egg reopened
                // instead of summoning.
                if (offering.Run != Run.instance || !donor || PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex != offering.Item) { Refund(__instance, offering); __instance.SetInteractabilityServer(true); return false; }
                DevotedLemurianController[] owned = SharedInventory.Minions
                    .Where(minion => minion.GetComponent<CharacterMaster>().minionOwnership.ownerMaster == donor)
                    .ToArray();
                DevotedLemurianController[] livingPets = owned
                    .Where(minion => minion.GetComponent<CharacterMaster>().GetBody()?.healthComponent.alive == true).ToArray();
                // Only owned pets for which both BossEgg.UsesPetSlot and PetRules.OccupiesSlot (on
                // their registry state) hold count toward the limit.
                int occupied = owned.Select(minion => minion.GetComponent<CharacterMaster>()).Count(master => BossEgg.UsesPetSlot(master) && PetRules.OccupiesSlot(PetRegistry.State(master)));
                bool roomAtHatch = PetRules.HasRoom(Plugin.LemurLimit.Value, occupied, 0);
                CharacterBody interactor = ___interactor ? ___interactor.GetComponent<CharacterBody>() : null;
                // A normal hatch needs room and the egg being opened by the donor's own living
                // body.
                if (roomAtHatch && interactor && interactor.master == donor && donor.GetBody() == interactor && interactor.healthComponent.alive) return true;
                // With room but a wrong or dead interactor, or with no room and no living pet to
                // take the item, the offering is refunded. A full limit with two living pets falls
                // through to the overflow path below.
                if (roomAtHatch || livingPets.Length == 0)
                {
                    Refund(__instance, offering);
                    __instance.SetInteractabilityServer(true);
                    return false;
                }
                // Overflow path: the item is credited to a random living pet of the donor as a
                // one-stack contribution, marked in the shared pool, and settled without spawning
                // anything. Random.Range with int bounds excludes the upper one, so the index is
                // between 0 and Length-1.
                SharedInventory.ForOwner(donor, true);
                DevotedLemurianController recipient = livingPets[UnityEngine.Random.Range(0, livingPets.Length)];
                LemurProgress.For(recipient).Data.Contributions.Add(new EggContribution { PetId = LemurProgress.For(recipient).Data.PetId, OwnerId = LemurProgress.For(recipient).Data.OwnerId, Item = ItemCatalog.GetItemDef(offering.Item).name, Stacks = 1 });
                SharedInventory.Mark(offering.Item);
                // The gate is finished and the entry removed before the egg is destroyed, so
                // DestroyedEgg finds nothing pending and does not refund the credited item.
                offering.Gate.Finish();
                Donors.Remove(__instance);
                RunStatistics.Current.Offerings++;
                SharedInventory.Flush(); AwardTeamExperience();

                GameObject effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LemurianEggHatching");
                if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = __instance.transform.position }, true);
                // Returning false skips the original summon; the egg is destroyed here instead.
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }
        }

        internal static void RecordSpawn(LemurianEggController egg, CharacterMaster spawned)
        {
            // Ignores a null master and eggs without a pending offering.
            if (spawned && Donors.TryGetValue(egg, out var offering)) offering.Spawned = spawned;
        }

        internal static void FinishHatch(GameObject obj)
        {
            LemurianEggController egg = obj.GetComponent<LemurianEggController>();
            if (Donors.TryGetValue(egg, out var offering))
            {
                // Without a spawned master that has a body and is owned in PetRegistry, the spawn
                // is cancelled, the item refunded and the egg kept, because the early return skips
                // the Destroy below.
                if (!offering.Spawned || !offering.Spawned.GetBody() || !PetRegistry.Owns(offering.Spawned))
                {
                    SharedInventory.CancelHatch(offering.Spawned); Refund(egg, offering);
                    egg.SetInteractabilityServer(true);
                    return;
                }
                offering.Gate.Finish();
                Donors.Remove(egg);
                RunStatistics.RecordHatch(offering.Spawned.GetComponent<DevotedLemurianController>());
            }
            // Also reached when the egg has no pending offering, in which case the object is
            // simply destroyed.
            UnityEngine.Object.Destroy(obj);
        }

        private static void Refund(LemurianEggController egg, Offering offering)
        {
            // Pays only when Gate.Finish returns true. The entry is removed before the refund, so
            // no other path finds it afterwards.
            if (!offering.Gate.Finish()) return;
            Donors.Remove(egg);
            InteractionOperation.Refund(offering.Owner, offering.Item, offering.Run, egg.transform.position);
        }
    }
}
