/*
 * Keeps the saved progress of one devoted lemurian, and its runtime aspect state, on the
 * controller's GameObject, where For creates the component on first use. It rebuilds the
 * lemurian's original offering and feeds it and later contributions into ItemGrowth batches. It
 * adds and maintains extra elite-aspect buffs within AspectRules limits, and it handles spending
 * or removing contributed items when the lemurian is revived or dies.
 */
using BepInEx.Configuration;
using UnityEngine;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using EntityStates;

namespace MelraBex
{
    internal sealed class LemurProgress : MonoBehaviour
    {
        internal SavedLemur Data = new SavedLemur();
        internal readonly LifeClock Life = new LifeClock();
        internal GameObject DriverBodyPrefab;
        internal AISkillDriver[] FollowDrivers;
        internal AISkillDriver[] CombatDrivers;
        internal CharacterBody LastDeathBody;
        internal bool Retired;

        internal static LemurProgress For(DevotedLemurianController lemur) => lemur.GetComponent<LemurProgress>() ?? lemur.gameObject.AddComponent<LemurProgress>();
        internal EggContribution GetOriginal(DevotedLemurianController lemur)
        {
            // The rebuilt original is cached in Data. If the devotion item has no definition,
            // Data.Original stays null and the rebuild is tried again on the next call.
            if (Data.Original != null) return Data.Original;
            var item = ItemCatalog.GetItemDef(lemur.DevotionItem);
            if (item)
            {
                // SpentOriginal is passed so that stacks already spent are taken off what the
                // evolution level alone would give.
                Data.Original = GrowthRules.RestoreOriginal(item.name, lemur.DevotedEvolutionLevel, Data.SpentOriginal);
                Data.Original.PetId = Data.PetId; Data.Original.OwnerId = Data.OwnerId;
            }
            return Data.Original;
        }
        internal static void CollectGrowth(DevotedLemurianController lemur)
        {
            var progress = For(lemur);
            // A retired lemurian adds nothing to the growth batch.
            if (progress.Retired) return;
            ItemGrowth.Collect(progress.GetOriginal(lemur)); foreach (var egg in progress.Data.Contributions) ItemGrowth.Collect(egg);
        }

        internal static void EvolveAspects(DevotedLemurianController lemur)
        {
            if (lemur.DevotedEvolutionLevel < 4 || !lemur.LemurianBody || AspectRules.Maximum == 0) return;
            var progress = For(lemur);
            var body = lemur.LemurianBody;
            var native = progress.UpdateNativeAspect(body, false);
            // Counts enabled saved aspects other than the native one, then adds one for the
            // native. For example, with a fire native and saved {fire, ice}, the count is 1 + 1 =
            // 2, so a Maximum of 2 stops here.
            int owned = progress.Data.Aspects.Count(name => AspectRules.IsEnabled(name) && (!native || native.name != name)) + (native ? 1 : 0);
            if (owned >= AspectRules.Maximum) return;
            // Excludes the native buff and buffs already saved. Distinct removes duplicate buffs
            // shared by several equipment entries.
            var eligible = AspectRules.Eligible().Select(equipment => equipment.passiveBuffDef).Where(buff => buff != native && !progress.Data.Aspects.Contains(buff.name)).Distinct().ToArray();
            if (eligible.Length == 0) return;
            // Only the buff name is stored, so the pick survives saving and is resolved back to an
            // index in ApplyAspects.
            progress.Data.Aspects.Add(eligible[UnityEngine.Random.Range(0, eligible.Length)].name);
            RunStatistics.Current.AspectsEarned++;
            progress.ApplyAspects(lemur);
        }

        /// <summary>
        /// Returns the lemurian's native aspect buff. If the current equipment's buff is allowed
        /// and no reroll was asked for, it keeps that. Otherwise it picks from the eligible
        /// equipment at the Low or Medium tier, preferring the saved native name and falling back
        /// to a random one. With no pick, it takes away any aspect equipment and returns null.
        /// </summary>
        internal BuffDef UpdateNativeAspect(CharacterBody body, bool isLowLevel, bool reroll = false)
        {
            var inventory = body.inventory; var current = EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex);
            // The native name is recorded even when the aspect is not allowed, so a later call can
            // pick the same aspect again once it becomes eligible.
            if (current && current.passiveBuffDef && !reroll) Data.NativeAspect = current.passiveBuffDef.name;
            if (AspectRules.Maximum > 0 && current && AspectRules.Allows(current.passiveBuffDef) && !reroll) return current.passiveBuffDef;
            EquipmentDef choice = null;
            if (AspectRules.Maximum > 0)
            {
                var eligible = AspectRules.Eligible(isLowLevel ? EliteDef.DevotionEvolutionLevel.Low : EliteDef.DevotionEvolutionLevel.Medium);
                choice = eligible.FirstOrDefault(MatchesNativeAspect);
                if (!choice && eligible.Length > 0) choice = eligible[UnityEngine.Random.Range(0, eligible.Length)];
            }
            if (choice) { Data.NativeAspect = choice.passiveBuffDef.name; if (choice != current) inventory.SetEquipmentIndex(choice.equipmentIndex, inventory.activeEquipmentLocation); if (reroll) RunStatistics.Current.AspectsEarned++; return choice.passiveBuffDef; }
            if (current && current.passiveBuffDef)
                inventory.SetEquipmentIndex(EquipmentIndex.None, inventory.activeEquipmentLocation);
            return null;
        }
        private bool MatchesNativeAspect(EquipmentDef equipment) => equipment.passiveBuffDef.name == Data.NativeAspect;

        private readonly HashSet<BuffIndex> appliedAspects = new HashSet<BuffIndex>();
        private BuffIndex[] desiredAspects = Array.Empty<BuffIndex>();
        private CharacterBody aspectBody;
        private BuffDef desiredNative;
        /// <summary>
        /// Starting these at -1 makes the first ApplyAspects call compute the desired set.
        /// </summary>
        private int aspectRevision = -1, aspectCount = -1;

        internal void ApplyAspects(DevotedLemurianController lemur)
        {
            var body = lemur.LemurianBody; if (!body || !body.healthComponent.alive) return;
            // A new body starts with nothing applied, so the tracking of the old body is dropped.
            if (aspectBody != body) { aspectBody = body; appliedAspects.Clear(); aspectRevision = -1; }
            int level = lemur.DevotedEvolutionLevel;
            // Only levels 1 and 3 or more have a native aspect, and level 1 draws from the low
            // tier. At level 2 the equipment is left alone and native is null.
            var native = level == 1 || level >= 3 ? UpdateNativeAspect(body, level == 1) : null;
            // The desired set is worked out again only when the rules revision, the saved aspect
            // count or the native buff has changed.
            if (aspectRevision != AspectRules.Revision || aspectCount != Data.Aspects.Count || desiredNative != native)
            {
                aspectRevision = AspectRules.Revision; aspectCount = Data.Aspects.Count; desiredNative = native;
                // The native aspect takes one slot: with Maximum 3 and a native present, at most 2
                // extra buffs are kept.
                int allowed = AspectRules.Maximum - (native ? 1 : 0);
                desiredAspects = Data.Aspects.Where(name => AspectRules.IsEnabled(name) && (!native || native.name != name)).Select(BuffCatalog.FindBuffIndex).Where(index => index != BuffIndex.None).Distinct().Take(allowed).ToArray();
                // Drop maintained tokens when the preset no longer allows them. The native
                // equipment adds its own stack of its buff, so a token that matches it goes too.
                foreach (var index in appliedAspects.ToArray())
                    if (!desiredAspects.Contains(index)) { if (body.HasBuff(index)) body.RemoveBuff(index); appliedAspects.Remove(index); }
            }
            // Runs on every call, so any desired buff missing from the body is added again.
            foreach (var index in desiredAspects)
                if (!body.HasBuff(index)) { body.AddBuff(index); appliedAspects.Add(index); }
        }

        internal static void SpendRevivalItem(DevotedLemurianController revived, ItemIndex item)
        {
            // Does nothing unless the pool still holds the item and CompanionInventory takes the
            // stack for this revival.
            if (SharedInventory.Pool.GetItemCountPermanent(item) <= 0 || !CompanionInventory.SpendSharedRevival(revived, item)) return;
            // Charges the stack to the first contribution of that item that SharedInventory
            // reports for the revived lemurian. If there is none, the stack is spent from the pool
            // without changing any contribution.
            var source = SharedInventory.Contributions(ItemCatalog.GetItemDef(item).name, revived).FirstOrDefault();
            if (source != null) source.Stacks--;
            SharedInventory.Mark(item);
        }
        /// <summary>
        /// A lazy sequence of the original offering and the contributions that still hold stacks. A
        /// retired lemurian yields nothing.
        /// </summary>
        internal IEnumerable<EggContribution> Offerings(DevotedLemurianController lemur)
        {
            if (Retired) yield break;
            var original = GetOriginal(lemur);
            if (original != null && original.Stacks > 0) yield return original;
            foreach (var egg in Data.Contributions) if (egg.Stacks > 0) yield return egg;
        }
        internal static void RemoveContribution(EggContribution contribution, DevotionInventoryController controller, CharacterBody body)
        {
            if (contribution.Stacks <= 0) return;
            var index = ItemCatalog.FindItemIndex(contribution.Item);
            var item = ItemCatalog.GetItemDef(index);
            if (!item) return;
            // Stacks are zeroed before anything is dropped, so a repeated call returns at the
            // first check.
            int amount = contribution.Stacks; contribution.Stacks = 0;
            if (amount <= 0) return;
            SharedInventory.Mark(index);
            // Printed, converted or unassigned stacks and calls without a body leave the pool
            // without dropping anything.
            if (!body || contribution.Printed || contribution.Converted || contribution.Unassigned) return;
            if (ItemGrowth.ShouldDrop(item.tier))
            {
                var pickup = PickupCatalog.FindPickupIndex(index);
                // The item itself is launched upward from the body's centre. For tiers where
                // ShouldDrop is false, the controller drops scrap instead.
                if (pickup != PickupIndex.none) PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), body.corePosition, Vector3.up * 12f, false);
            }
            else if (controller) controller.DropScrapOnDeath(index, body);
        }
    }
}
