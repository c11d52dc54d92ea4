/*
 * Keeps a ledger for each devoted companion of how many of each item it holds from its owner's
 * shared pool, so Sync adds or takes back only that share and leaves other stacks alone. To
 * restore a companion, call BeginRestore, then RestoreLedger if a saved ledger exists, then
 * FinishRestore. Sync does nothing while a restore is running, and without a saved ledger the next
 * Sync adopts existing stacks as shared. Advance raises the evolution level and calls the
 * controller's private evolve method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MelraBex;

internal static class CompanionInventory {
	/// <summary>
	/// Weak keys: a ledger lives only as long as its companion controller.
	/// </summary>
	private static readonly ConditionalWeakTable<DevotedLemurianController, Ledger> Ledgers = new();
	/// <summary>
	/// Bound by reflection to a private method and a private static field of
	/// DevotionInventoryController.
	/// </summary>
	private static readonly Action<DevotionInventoryController, DevotedLemurianController> Evolve =
		AccessTools.MethodDelegate<Action<DevotionInventoryController, DevotedLemurianController>>(
			AccessTools.Method(typeof(DevotionInventoryController), "EvolveDevotedLumerian"));
	private static readonly AccessTools.FieldRef<NetworkSoundEventDef> EvolutionSound =
		AccessTools.StaticFieldRefAccess<NetworkSoundEventDef>(AccessTools.Field(typeof(DevotionInventoryController), "activationSoundEventDef"));

	private sealed class Ledger {
		/// <summary>
		/// Restoring turns Sync into a no-op. AdoptExisting makes the next Sync count existing
		/// stacks as shared, up to the expected count. Applied maps item names to the counts given
		/// from the pool, boost bonus included.
		/// </summary>
		internal bool Restoring;
		internal bool AdoptExisting;
		internal Dictionary<string, int> Applied = new();
	}

	private static Ledger For(DevotedLemurianController minion) =>
		Ledgers.GetValue(minion, _ => new Ledger());

	internal static Dictionary<string, int> Snapshot(DevotedLemurianController minion) {
		// Gives no copy while adopting, because Applied does not yet cover the existing stacks.
		if(!Ledgers.TryGetValue(minion, out var ledger) || ledger.AdoptExisting) return null;
		return new Dictionary<string, int>(ledger.Applied);
	}

	internal static void BeginRestore(DevotedLemurianController minion) {
		var ledger = For(minion);
		ledger.Restoring = true;
		ledger.AdoptExisting = true;
	}

	internal static void RestoreLedger(DevotedLemurianController minion, Dictionary<string, int> saved) {
		// Without a saved ledger, AdoptExisting stays set from BeginRestore.
		if(saved == null) return;
		var ledger = For(minion);
		ledger.Applied = new Dictionary<string, int>(saved);
		ledger.AdoptExisting = false;
	}

	internal static void FinishRestore(DevotedLemurianController minion) {
		For(minion).Restoring = false;
		SharedInventory.Refresh();
	}

	/// <summary>
	/// Reports a pooled revival item as used when the companion holds fewer than its ledger count,
	/// and lowers the ledger by one: ledger 2 with inventory 1 gives true and ledger 1. Returns
	/// false when the item is not in the ledger or nothing is missing.
	/// </summary>
	internal static bool SpendSharedRevival(DevotedLemurianController minion, ItemIndex item) {
		var ledger = For(minion);
		var name = ItemCatalog.GetItemDef(item).name;
		if(!ledger.Applied.TryGetValue(name, out var count) || count <= 0) return false;
		if(minion.GetComponent<CharacterMaster>().inventory.GetItemCountPermanent(item) >= count) return false;
		ledger.Applied[name] = count - 1;
		return true;
	}

	internal static void Advance(DevotionInventoryController controller, DevotedLemurianController minion,
			CharacterBody body) {
		var sound = EvolutionSound();
		if(sound) EffectManager.SimpleSoundEffect(sound.index, body.transform.position, true);
		minion.DevotedEvolutionLevel++;
		Evolve(controller, minion);
	}

	internal static void Sync(DevotedLemurianController minion, Inventory pool, ItemIndex[] changed = null) {
		var ledger = For(minion);
		var inventory = minion.GetComponent<CharacterMaster>().inventory;
		if(ledger.Restoring || !inventory) return;
		var level = minion.DevotedEvolutionLevel;
		var boss = BossEgg.IsBossBody(minion.GetComponent<CharacterMaster>().bodyPrefab);
		// Bonus added to BoostHp and BoostDamage by evolution level: 0 or 2 gives 10, 1 or 3 gives
		// 20, and 5 gives 22.
		var bonus = level == 0 || level == 2 ? 10 : 20 + Math.Max(0, level - 3);

		// A partial update checks only the changed items. A full pass, or any pass while adopting,
		// checks every pool item, every ledger entry and both boost items.
		var checkedItems = changed != null && !ledger.AdoptExisting ? changed : pool.itemAcquisitionOrder
			.Concat(ledger.Applied.Keys.Select(ItemCatalog.FindItemIndex))
			.Append(RoR2Content.Items.BoostHp.itemIndex)
			.Append(RoR2Content.Items.BoostDamage.itemIndex)
			.Where(index => index != ItemIndex.None)
			.Distinct().ToArray();
		foreach(var index in checkedItems) {
			var itemName = ItemCatalog.GetItemDef(index).name;
			// Boss forms get no heresy items from the pool, and items that fail the default copy
			// filter are never shared.
			var expected = Inventory.defaultItemCopyFilterDelegate(index) && (!boss || !Heresy.IsHeresyItem(index))
				? pool.GetItemCountPermanent(index) : 0;
			if(index == RoR2Content.Items.BoostHp.itemIndex || index == RoR2Content.Items.BoostDamage.itemIndex) expected += bonus;
			ledger.Applied.TryGetValue(itemName, out var sharedCount);
			// When adopting, an untracked stack counts as shared up to the expected amount.
			if(!ledger.Applied.ContainsKey(itemName) && ledger.AdoptExisting && expected > 0)
				sharedCount = Math.Min(expected, inventory.GetItemCountPermanent(index));
			if(expected > sharedCount)
				inventory.GiveItemPermanent(index, expected - sharedCount);
			else if(expected < sharedCount) {
				// Removal is capped by what the companion holds: shared 5, held 3 and expected 1
				// removes 2.
				var remove = Math.Min(sharedCount, inventory.GetItemCountPermanent(index)) - expected;
				if(remove > 0) inventory.RemoveItemPermanent(index, remove);
			}
			// Zero counts are dropped, so the ledger lists only items still being given.
			if(expected > 0) ledger.Applied[itemName] = expected;
			else ledger.Applied.Remove(itemName);
		}
		if(ledger.AdoptExisting) Plugin.Log("Restored legacy companion inventory; existing matching stacks were adopted as shared.");
		ledger.AdoptExisting = false;
	}
}
