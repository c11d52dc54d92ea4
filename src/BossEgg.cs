/*
 * Adds a rare boss egg that lets a player trade a boss-tier item for a boss-bodied companion. Plan
 * arms a roll for each stage, and the RareEgg patch swaps the stage egg card's prefab for Prefab
 * until one spawn with it succeeds; EndPopulation disarms the roll. On the server, the picker
 * patches send interaction to ShowItems and Select. The first choice picks an item; if no slot is
 * free, a second list offers companions to convert, and the sign bit of the option index marks
 * that second stage. Complete takes the item, hatches or converts, and refunds when nothing
 * changed. Other patches stop boss-form followers from summoning extra minions and keep their sun
 * and tethers off allies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using EntityStates;
using EntityStates.BeetleQueenMonster;
using EntityStates.ClayBoss;
using EntityStates.GrandParentBoss;
using EntityStates.RoboBallBoss.Weapon;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;

internal sealed class BossEgg : MonoBehaviour {
	/// <summary>
	/// Stage state set by Plan. EndPopulation clears the card and the generator, so spawns made
	/// outside stage population are never swapped.
	/// </summary>
	private static InteractableSpawnCard stageEggCard;
	private static Xoroshiro128Plus stageRng;
	private static bool spawnedThisStage;

	/// <summary>
	/// Interaction state of one egg: the master whose list was last shown, the item picked in the
	/// first stage (None while an item is being chosen), and the companions offered in the second
	/// stage, indexed like the picker options.
	/// </summary>
	private CharacterMaster participant;
	private ItemIndex selectedItem = ItemIndex.None;
	private CharacterMaster[] targets = Array.Empty<CharacterMaster>();
	/// <summary>
	/// Guards Complete against overlapping runs, and Select ignores input while it is pending.
	/// </summary>
	private readonly OperationGate operation = new();

	/// <summary>
	/// Maps a boss item's internal name to the name of the body prefab it hatches; FindForm
	/// consults it only for boss-tier items.
	/// </summary>
	private static readonly Dictionary<string, string> Forms = new(StringComparer.Ordinal) {
		["BeetleGland"] = "BeetleQueen2Body",
		["Knurl"] = "TitanBody",
		["NovaOnLowHealth"] = "VagrantBody",
		["SiphonOnLowHealth"] = "ClayBossBody",
		["SprintWisp"] = "GravekeeperBody",
		["BleedOnHitAndExplode"] = "ImpBossBody",
		["FireballsOnHit"] = "MagmaWormBody",
		["LightningStrikeOnHit"] = "ElectricWormBody",
		["RoboBallBuddy"] = "RoboBallBossBody",
		["ParentEgg"] = "GrandParentBody",
		["TitanGoldDuringTP"] = "TitanGoldBody"
	};
	/// <summary>
	/// Body names matched against a prefab's name by IsBossBody.
	/// </summary>
	private static readonly HashSet<string> BossBodies = new(Forms.Values, StringComparer.Ordinal);

	internal static GameObject Prefab { get; private set; }

	internal static GameObject CreatePrefab(GameObject source) {
		Prefab = PrefabAPI.InstantiateClone(source, "MelraBexBossEgg", false);
		Prefab.AddComponent<BossEgg>();
		SpecialTextures.Apply(Prefab, true);
		var highlight = Prefab.GetComponentInChildren<Highlight>(true);
		// The highlight may be missing; when present it gets a custom gold tint instead of a
		// preset colour.
		if(highlight) {
			highlight.highlightColor = Highlight.HighlightColor.custom;
			highlight.CustomColor = new Color(1f, 0.73f, 0.22f);
		}
		return Prefab;
	}

	[HarmonyPatch(typeof(InteractableSpawnCard), "Spawn")]
	private static class RareEgg {
		/// <summary>
		/// Server only, and only for the armed stage egg card. It is skipped when BossLimit is 0.
		/// The generator advances only when the earlier checks pass, and a value below 0.10 gives a
		/// 10% chance per spawn until one succeeds. The original prefab goes into __state so the
		/// later hooks know a swap happened.
		/// </summary>
		private static void Prefix(InteractableSpawnCard __instance, out GameObject __state) {
			__state = null;
			if(!NetworkServer.active || !Prefab || Plugin.BossLimit.Value == 0) return;
			if(__instance != stageEggCard || spawnedThisStage || stageRng == null || stageRng.nextNormalizedFloat >= 0.10f) return;
			__state = __instance.prefab;
			__instance.prefab = Prefab;
		}

		private static void Postfix(ref SpawnCard.SpawnResult result, GameObject __state) {
			// A failed spawn leaves the flag clear, so a later spawn of the same card can roll
			// again.
			if(__state && result.success) spawnedThisStage = true;
		}

		private static void Finalizer(InteractableSpawnCard __instance, GameObject __state) {
			// Finalizers run even when Spawn throws, so the shared card always gets its own prefab
			// back.
			if(__state) __instance.prefab = __state;
		}
	}

	[HarmonyPatch]
	private static class BlockAdditionalSummons {
		private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
			yield return AccessTools.Method(typeof(SummonEggs), "SummonEgg");
			yield return AccessTools.Method(typeof(DeployMinions), "SummonMinion");
			yield return AccessTools.Method(typeof(Offspring), "SpawnPods");
		}

		/// <summary>
		/// Returning false skips the original summon method.
		/// </summary>
		private static bool Prefix(EntityState __instance) {
			var body = __instance.outer.GetComponent<CharacterBody>();
			// Boss form's own egg ability is disabled. Regular devoted Lemurians keep it.
			return !Followers.IsDevoted(body) || !IsBossBody(body.gameObject);
		}
	}

	[HarmonyPatch(typeof(GrandParentSunController), "SearchForTargets")]
	private static class FriendlySun {
		private static void Postfix(GrandParentSunController __instance, List<HurtBox> dest) {
			var owner = __instance.GetComponent<GenericOwnership>().ownerObject;
			var body = owner ? owner.GetComponent<CharacterBody>() : null;
			if(!Followers.IsDevoted(body) || !IsBossBody(body.gameObject)) return;
			// Removes every hurt box whose team is not an enemy of the follower's team, so a
			// devoted boss's sun leaves its own side alone.
			var enemies = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
			dest.RemoveAll(target => target && target.healthComponent && target.healthComponent.body
				&& !enemies.HasTeam(target.healthComponent.body.teamComponent.teamIndex));
		}
	}

	[HarmonyPatch(typeof(Recover), "FireTethers")]
	private static class FriendlyTethers {
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
			// Turns the single load of TeamMask.allButNeutral into ldarg_0 followed by a call to
			// TargetTeams, so the mask on the stack comes from the running state. Single throws
			// when there is no such load or more than one, so patching fails instead of editing
			// the wrong load.
			var result = instructions.ToList();
			var allTeams = AccessTools.Field(typeof(TeamMask), nameof(TeamMask.allButNeutral));
			var source = result.Single(instruction => instruction.LoadsField(allTeams));
			source.opcode = OpCodes.Ldarg_0;
			source.operand = null;
			result.Insert(result.IndexOf(source) + 1, new CodeInstruction(OpCodes.Call,
				AccessTools.Method(typeof(FriendlyTethers), nameof(TargetTeams))));
			return result;
		}

		/// <summary>
		/// Bodies that are not devoted or not boss forms keep the original mask; devoted boss forms
		/// tether only enemy teams.
		/// </summary>
		private static TeamMask TargetTeams(Recover state) {
			var body = state.outer.GetComponent<CharacterBody>();
			return !Followers.IsDevoted(body) || !IsBossBody(body.gameObject) ? TeamMask.allButNeutral : TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
		}
	}

	/// <summary>
	/// Null or destroyed objects are never boss bodies.
	/// </summary>
	internal static bool IsBossBody(GameObject prefab) => prefab && BossBodies.Contains(VisualEffects.PrefabName(prefab));

	/// <summary>
	/// Regular companions always use a pet slot; boss forms use one only when BossesUsePetSlots is
	/// on.
	/// </summary>
	internal static bool UsesPetSlot(CharacterMaster master) =>
		Plugin.BossesUsePetSlots.Value || !IsBossBody(master.bodyPrefab);

	private static GameObject FindForm(ItemIndex index) {
		var item = ItemCatalog.GetItemDef(index);
		return item && item.tier == ItemTier.Boss && Forms.TryGetValue(item.name, out var body)
			? BodyCatalog.FindBodyPrefab(body) : null;
	}

	internal static void Plan(InteractableSpawnCard card) {
		stageEggCard = card;
		spawnedThisStage = false;
		// The seed mixes the run seed with the count of stages cleared, so each stage of a run
		// gets its own repeatable roll sequence.
		stageRng = new Xoroshiro128Plus(Run.instance.seed ^ (ulong)Run.instance.stageClearCount ^ 184901222UL);
	}

	internal static void EndPopulation() {
		stageEggCard = null;
		stageRng = null;
	}

	/// <summary>
	/// upgradeValue carries a companion's network id on second-stage options and stays 0 on item
	/// options; Label and EncodeChoice tell the two apart by it.
	/// </summary>
	private static PickupPickerController.Option Option(PickupIndex index, uint target = 0) => new() {
		available = true, pickup = new UniquePickup(index) { upgradeValue = (int)target }
	};

	/// <summary>
	/// Resets the egg to its first stage. It lists, in pickup order, each item in the interactor's
	/// inventory that has a boss form and can be paid for; a missing body or inventory gives an
	/// empty list.
	/// </summary>
	private void ShowItems(PickupPickerController picker, CharacterBody body) {
		participant = body ? body.master : null;
		selectedItem = ItemIndex.None;
		targets = Array.Empty<CharacterMaster>();
		picker.SetOptionsServer(body && body.inventory
			? body.inventory.itemAcquisitionOrder.Where(item => FindForm(item) && InteractionOperation.CanPay(body, item)).Select(item => PickupCatalog.FindPickupIndex(item)).Where(pickup => pickup != PickupIndex.none).Select(pickup => Option(pickup)).ToArray()
			: Array.Empty<PickupPickerController.Option>());
	}

	/// <summary>
	/// For a companion option, finds the network object by the id in upgradeValue and shows its
	/// position, name and health rounded up: index 2 with healthFraction 0.421 gives "3. Name
	/// (43%)". If the companion is gone, a numbered placeholder text is shown instead.
	/// </summary>
	internal static string Label(UniquePickup pickup, int index) {
		if(pickup.upgradeValue != 0) {
			var instance = Util.FindNetworkObject(new NetworkInstanceId((uint)pickup.upgradeValue));
			var master = instance ? instance.GetComponent<CharacterMaster>() : null;
			var body = master ? master.GetBody() : null;
			return body ? $"{index + 1}. {body.GetDisplayName()} ({Mathf.CeilToInt(body.healthComponent.healthFraction * 100)}%)" : Settings.Text($"Companion {index + 1}", $"Питомец {index + 1}");
		}
		return FormName(pickup.pickupIndex);
	}

	/// <summary>
	/// Returns an empty string when the pickup is not an item with a boss form.
	/// </summary>
	internal static string FormName(PickupIndex pickup) {
		var item = PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None;
		var form = FindForm(item);
		return form ? Language.GetString(form.GetComponent<CharacterBody>().baseNameToken) : "";
	}

	private static bool Alive(CharacterMaster master) {
		var body = master ? master.GetBody() : null;
		return body && body.healthComponent && body.healthComponent.alive;
	}

	/// <summary>
	/// Ordered by network id, so repeated calls list companions in the same order.
	/// </summary>
	private static CharacterMaster[] OccupiedSlots(CharacterMaster owner) => SharedInventory.Minions
		.Select(minion => minion.GetComponent<CharacterMaster>())
		.Where(master => master.minionOwnership.ownerMaster == owner && PetRules.OccupiesSlot(PetRegistry.State(master)))
		.OrderBy(master => master.netId.Value).ToArray();

	/// <summary>
	/// Counts the boss-bodied companions against BossLimit.
	/// </summary>
	private static bool HasBossRoom(CharacterMaster[] slots) =>
		PetRules.HasRoom(Plugin.BossLimit.Value, slots.Count(master => IsBossBody(master.bodyPrefab)), -1);

	/// <summary>
	/// When boss forms share pet slots, a new hatch also needs room under LemurLimit, counted over
	/// every companion that uses a slot.
	/// </summary>
	private static bool HasRoom(CharacterMaster[] slots) =>
		HasBossRoom(slots) && (!Plugin.BossesUsePetSlots.Value ||
			PetRules.HasRoom(Plugin.LemurLimit.Value, slots.Count(UsesPetSlot), 0));

	/// <summary>
	/// Conversion candidates are living companions. All of them qualify while the boss limit has
	/// room, so a regular companion can be promoted; once it is full only existing boss forms
	/// qualify, so a conversion never raises the boss count.
	/// </summary>
	private static IEnumerable<CharacterMaster> Replacements(CharacterMaster[] slots) {
		var canPromote = HasBossRoom(slots);
		return slots.Where(master => Alive(master) && (canPromote || IsBossBody(master.bodyPrefab)));
	}

	private void Select(PickupPickerController picker, int encodedChoice) {
		var prompt = GetComponent<NetworkUIPromptController>();
		var master = prompt.currentParticipantMaster;
		var body = master ? master.GetBody() : null;
		// Only the master who was last shown the list may choose, and nothing is accepted while a
		// Complete is running.
		if(operation.Pending || Plugin.BossLimit.Value == 0 || master != participant || !InteractionOperation.ValidParticipant(picker, body)) return;
		// EncodeChoice sets the sign bit on companion options, and masking with int.MaxValue
		// restores the index: 2 arrives as int.MinValue | 2 and becomes 2. A companion choice is
		// valid only after an item was picked, and an item choice only before, so any mismatch is
		// ignored.
		var companionChoice = encodedChoice < 0;
		var choice = encodedChoice & int.MaxValue;
		if(companionChoice == (selectedItem == ItemIndex.None) || choice >= picker.options.Length || !picker.options[choice].available) return;
		var pickup = picker.options[choice].pickup.pickupIndex;
		var item = PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None;
		var prefab = FindForm(item);
		// The item may have been lost since the list was shown, so the list is rebuilt instead of
		// acting.
		if(!prefab || !InteractionOperation.CanPay(body, item)) {
			ShowItems(picker, body);
			return;
		}

		var slots = OccupiedSlots(master);
		if(companionChoice) {
			// The option must still belong to the chosen item, and the target must still be alive,
			// eligible and not already in this form.
			if(item != selectedItem || choice >= targets.Length) return;
			var target = targets[choice];
			if(!target || target.bodyPrefab == prefab || !Replacements(slots).Contains(target)) {
				ShowItems(picker, body);
				return;
			}
			Complete(picker, prompt, body, item, prefab, target);
		} else if(HasRoom(slots)) {
			Complete(picker, prompt, body, item, prefab, null);
		} else {
			// Otherwise the second stage offers companions to convert; if none qualify, nothing
			// changes and the item list stays up.
			targets = Replacements(slots).Where(target => target.bodyPrefab != prefab).ToArray();
			if(targets.Length == 0) return;
			selectedItem = item;
			picker.SetOptionsServer(targets.Select(target => Option(pickup, target.netId.Value)).ToArray());
		}
	}

	private void Complete(PickupPickerController picker, NetworkUIPromptController prompt,
			CharacterBody body, ItemIndex item, GameObject prefab, CharacterMaster target) {
		var inventory = body.inventory;
		// TryBegin refuses a second concurrent completion on this egg.
		if(!operation.TryBegin()) return;
		// Run and master are read before the attempt so the refund below can still use them.
		var currentRun = Run.instance;
		var master = body.master;
		// The item is taken before the attempt; the finally block gives it back when nothing
		// changed.
		inventory.RemoveItemPermanent(item, 1);
		var changed = false;
		var threw = true;
		try {
			changed = target ? Companions.ReplaceBody(target, prefab) : Hatch(body, prefab);
			if(changed && target) SharedInventory.Refresh();
			threw = false;
		} finally {
			// If the target already has the new body, the conversion counts as done even when
			// ReplaceBody failed or threw, so the item is not refunded. A throw skips the
			// completion below, so the egg is closed here only then.
			if(!changed && target && target.GetBody()?.bodyIndex == prefab.GetComponent<CharacterBody>().bodyIndex) {
				changed = true;
				if(threw) {
					picker.SetAvailable(false);
					prompt.ClearParticipant();
					operation.Finish();
					NetworkServer.Destroy(gameObject);
				}
			}
			// Refunds only when Finish returns true, then shows the list again if the picker and
			// body still exist.
			if(!changed && operation.Finish()) {
				InteractionOperation.Refund(master, item, currentRun, transform.position);
				if(picker && body) ShowItems(picker, body);
			}
		}
		// On success the egg closes: the picker is disabled, the participant cleared, the gate
		// released, the hatching effect played and the egg destroyed over the network.
		if(!changed) return;
		picker.SetAvailable(false);
		prompt.ClearParticipant();
		operation.Finish();
		// Only conversions count as offerings here; new hatches are recorded inside Hatch.
		if(target) RunStatistics.Current.Offerings++;
		var effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LemurianEggHatching");
		if(effect)
			EffectManager.SpawnEffect(effect, new EffectData { origin = transform.position }, true);
		NetworkServer.Destroy(gameObject);
	}

	/// <summary>
	/// Summons the egg's master prefab with the boss body at the egg, ignoring the team member
	/// limit, and binds it to the owner's shared inventory controller. If it returns early or
	/// throws after the summon, the finally block passes the master to SharedInventory.CancelHatch.
	/// </summary>
	private bool Hatch(CharacterBody owner, GameObject prefab) {
		var eggController = GetComponent<LemurianEggController>();
		var master = Companions.SummonWithBody(new MasterSummon {
			masterPrefab = eggController.masterPrefab, position = transform.position, rotation = transform.rotation,
			summonerBodyObject = owner.gameObject, ignoreTeamMemberLimit = true, useAmbientLevel = true
		}, prefab);
		if(!master) return false;

		var hatched = false;
		try {
			if(!master.GetBody() || !master.TryGetComponent<DevotedLemurianController>(out var minion)) return false;
			var controller = SharedInventory.ForOwner(owner.master, true);
			minion.InitializeDevotedLemurian(ItemIndex.None, controller);
			if(!PetRegistry.Owns(master)) return false;
			SharedInventory.Flush();
			RunStatistics.RecordHatch(minion);
			hatched = true;
			return true;
		} finally {
			if(!hatched) SharedInventory.CancelHatch(master);
		}
	}

	[HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.GetContextString))]
	private static class Context {
		private static void Postfix(PickupPickerController __instance, ref string __result) {
			if(__instance.GetComponent<BossEgg>()) __result = Settings.Text("Offer a boss item to the golden egg", "Поднести золотой предмет боссовому яйцу");
		}
	}

	[HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.SetOptionsFromInteractor))]
	private static class Options {
		/// <summary>
		/// On the server the egg builds its own item list instead of the default options.
		/// </summary>
		private static bool Prefix(PickupPickerController __instance, Interactor activator) {
			if(!NetworkServer.active || !__instance.TryGetComponent<BossEgg>(out var egg)) return true;
			egg.ShowItems(__instance, activator.GetComponent<CharacterBody>());
			return false;
		}
	}

	[HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.SubmitChoice))]
	private static class EncodeChoice {
		/// <summary>
		/// Marks a companion option by setting the sign bit of its index for Select to decode. The
		/// unsigned cast rejects negative and out-of-range indexes before options is read.
		/// </summary>
		private static void Prefix(PickupPickerController __instance, ref int choiceIndex) {
			if(__instance.GetComponent<BossEgg>() && (uint)choiceIndex < __instance.options.Length && __instance.options[choiceIndex].pickup.upgradeValue != 0)
				choiceIndex |= int.MinValue;
		}
	}

	[HarmonyPatch(typeof(PickupPickerController), "HandlePickupSelected")]
	private static class Selection {
		/// <summary>
		/// For boss eggs the server hands the choice to Select and skips the default handler.
		/// </summary>
		private static bool Prefix(PickupPickerController __instance, int choiceIndex) {
			if(!NetworkServer.active || !__instance.TryGetComponent<BossEgg>(out var egg)) return true;
			egg.Select(__instance, choiceIndex);
			return false;
		}
	}
}
