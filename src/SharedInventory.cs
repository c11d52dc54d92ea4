/*
 * Server-side code that makes every player-team devotion inventory controller share one Inventory,
 * the Pool, whose item counts are derived from per-lemur egg contribution records plus a ledger of
 * retired records. Harmony patches intercept controller creation, native item giving, minion
 * updates, deaths and master lifecycle, and mostly just mark item indices dirty. Flush then
 * recomputes desired totals from the records and writes them into the Pool, the minions and the
 * other owned controllers. Save and Load round-trip pool counts, records and related run state
 * through ProperSave, with Load rebinding controllers and re-registering lemurs before a full
 * Refresh; Reset clears all static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProperSave;
using ProperSave.Data;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex
{
    internal static class SharedInventory
    {
        /// <summary>
        /// The single Inventory that Bind writes into every owned controller; it is the first bound
        /// controller's own Inventory, or the lowest-netId player controller chosen by Load, and
        /// stays null until then.
        /// </summary>
        internal static Inventory Pool;
        /// <summary>
        /// Set while Flush runs so a nested call returns at once; anything the nested caller marked
        /// stays queued and is handled by the running loop.
        /// </summary>
        private static bool refreshing;
        /// <summary>
        /// Requests reconciling every item rather than only dirty ones; set when a new controller
        /// is bound and by Refresh.
        /// </summary>
        private static bool fullRefresh;
        /// <summary>
        /// Reflection handles: the controller's minion inventory (replaced with Pool), a lemur's
        /// controller (checked for ownership and rewritten on load), and the native static list of
        /// all controllers.
        /// </summary>
        private static readonly FieldInfo InventoryField = AccessTools.Field(typeof(DevotionInventoryController), "_devotionMinionInventory");
        private static readonly FieldInfo ControllerField = AccessTools.Field(typeof(DevotedLemurianController), "_devotionInventoryController");
        private static readonly AccessTools.FieldRef<List<DevotionInventoryController>> NativeControllers = AccessTools.StaticFieldRefAccess<List<DevotionInventoryController>>(AccessTools.Field(typeof(DevotionInventoryController), "InstanceList"));
        /// <summary>
        /// Controllers bound to Pool; only these have their native GiveItem and UpdateAllMinions
        /// behaviour replaced by the patches below.
        /// </summary>
        private static readonly HashSet<DevotionInventoryController> OwnedControllers = new HashSet<DevotionInventoryController>();
        /// <summary>
        /// Kept by the OnEnable and OnDisable patches; it feeds Minions on clients and the
        /// re-registration pass in Load.
        /// </summary>
        private static readonly HashSet<DevotedLemurianController> TrackedMinions = new HashSet<DevotedLemurianController>();
        private static readonly HashSet<ItemIndex> Dirty = new HashSet<ItemIndex>();
        /// <summary>
        /// Lemurs registered since the last Flush; they get a full inventory sync instead of only
        /// the changed indices.
        /// </summary>
        private static readonly HashSet<DevotedLemurianController> NewPets = new HashSet<DevotedLemurianController>();
        /// <summary>
        /// Records of dead lemurs and records left over by save reconciliation; entries still count
        /// toward pool totals while their Stacks are above zero.
        /// </summary>
        private static readonly List<EggContribution> Retired = new List<EggContribution>();

        /// <summary>
        /// Filters the native controller list down to live player-team controllers, skipping
        /// destroyed entries.
        /// </summary>
        private static IEnumerable<DevotionInventoryController> Controllers => NativeControllers().Where(controller =>
            controller && controller.GetComponent<TeamFilter>().teamIndex == TeamIndex.Player);

        internal static bool Owns(DevotedLemurianController minion) => PetRegistry.Owns(minion);

        internal static IEnumerable<EggContribution> Contributions(string item, DevotedLemurianController preferred = null) =>
            ContributionLedgers(item, preferred).Select(entry => entry.Item1);

        /// <summary>
        /// Yields each record for the item paired with the list that holds it, so callers can write
        /// results into the right ledger. Order is the preferred lemur first, then other owned
        /// lemurs in Minions order, then retired records; only retired records are filtered by
        /// Stacks &gt; 0.
        /// </summary>
        private static IEnumerable<(EggContribution, List<EggContribution>)> ContributionLedgers(string item, DevotedLemurianController preferred = null)
        {
            if (preferred && Owns(preferred))
            {
                LemurProgress progress = LemurProgress.For(preferred);
                foreach (EggContribution egg in progress.Offerings(preferred))
                    if (egg.Item == item) yield return (egg, progress.Data.Contributions);
            }

            foreach (DevotedLemurianController minion in Minions)
                if (minion != preferred && Owns(minion))
                {
                    LemurProgress progress = LemurProgress.For(minion);
                    foreach (EggContribution egg in progress.Offerings(minion))
                        if (egg.Item == item) yield return (egg, progress.Data.Contributions);
                }
            foreach (EggContribution egg in Retired)
                if (egg.Item == item && egg.Stacks > 0) yield return (egg, Retired);
        }

        // A consumed shared stack is absorbed into a random eligible contribution.
        internal static void Absorb(string input, int poolCount, string output)
        {
            // With no matching records the index is 0 and the ledger is Retired. Otherwise
            // Random.Range on ints excludes its upper bound, so three records give an index of 0,
            // 1 or 2.
            var contributions = ContributionLedgers(input).ToArray();
            int index = contributions.Length == 0 ? 0 : UnityEngine.Random.Range(0, contributions.Length);
            List<EggContribution> ledger = contributions.Length == 0 ? Retired : contributions[index].Item2;
            GrowthRules.Absorb(contributions.Select(entry => entry.Item1).ToArray(), poolCount, index, output, ledger);
        }

        // One purchase converts one living or retired hatch record, preferring the buyer's lemurs, then updates the shared pool.
        internal static bool TryPrint(ItemDef input, ItemDef output, CharacterMaster buyer)
        {
            // Printing needs the server, a Pool, and at least one permanent stack of the input
            // item in it.
            if (!NetworkServer.active || !Pool) return false;
            int available = Pool.GetItemCountPermanent(input.itemIndex);
            if (available <= 0) return false;
            // Booleans sort false before true, so descending order puts the buyer's lemurs first,
            // and netId breaks ties deterministically. Example: the buyer owns lemurs with netId
            // 12 and 7, another player owns 3; the search order is 7, 12, then 3.
            foreach (var entry in Minions
                .Where(Owns)
                .Select(minion => (minion, master: minion.GetComponent<CharacterMaster>()))
                .OrderByDescending(entry => entry.master.minionOwnership.ownerMaster == buyer)
                .ThenBy(entry => entry.master.netId.Value))
            {
                LemurProgress progress = LemurProgress.For(entry.minion);
                EggContribution payment = progress.Offerings(entry.minion).FirstOrDefault(egg => egg.Item == input.name);
                if (payment != null) return FinishPrint(payment, progress.Data.Contributions);
            }
            // The retired fallback skips empty and unassigned records.
            EggContribution retiredPayment = Retired.Find(egg => egg.Stacks > 0 && !egg.Unassigned && egg.Item == input.name);
            return retiredPayment != null && FinishPrint(retiredPayment, Retired);

            // Local function capturing input, output and available from the enclosing call.
            bool FinishPrint(EggContribution payment, List<EggContribution> ledger)
            {
                // Pair the print count with the selected lemur's record so future removal or replacement matches this print.
                GrowthRules.Print(payment, output.name, ledger);
                // When the pool held exactly one stack, this print used it up, so every remaining
                // record of the input item is zeroed and the next reconcile cannot restore that
                // stack.
                if (available == 1)
                    foreach (EggContribution egg in Contributions(input.name)) egg.Stacks = 0;
                // Both items are marked so Flush recomputes the input's lower total and the
                // output's new one.
                Mark(input.itemIndex);
                Mark(output.itemIndex);
                Flush();
                return true;
            }
        }

        /// <summary>
        /// Clients keep no registry, so they fall back to tracked player-team lemurs; the server
        /// uses the registry.
        /// </summary>
        internal static IEnumerable<DevotedLemurianController> Minions
        {
            get
            {
                if (!NetworkServer.active) return Candidates;
                return PetRegistry.All;
            }
        }

        private static IEnumerable<DevotedLemurianController> Candidates => TrackedMinions.Where(minion => minion &&
            minion.GetComponent<CharacterMaster>().teamIndex == TeamIndex.Player);

        /// <summary>
        /// Registration succeeds only on the server, for a lemur whose controller is already bound
        /// to the Pool and which the registry accepts; on false the lemur's records do not feed the
        /// pool.
        /// </summary>
        internal static bool Register(DevotedLemurianController minion)
        {
            if (!NetworkServer.active ||
                ControllerField.GetValue(minion) is not DevotionInventoryController controller ||
                !OwnedControllers.Contains(controller) ||
                !PetRegistry.Register(minion, minion.GetComponent<CharacterMaster>()))
                return false;
            // Queued so the next Flush gives this lemur a full sync, and its original item is
            // marked so totals include it.
            NewPets.Add(minion);
            Mark(LemurProgress.For(minion).GetOriginal(minion));
            return true;
        }

        // Return all records before removing a native add-on that is no longer owned.
        internal static void CancelHatch(CharacterMaster master)
        {
            // Destroyed or null masters are ignored.
            if (!master) return;
            // Only registered lemurs have records; marking them before removal from the registry
            // makes the next Flush compute those items without this lemur.
            if (master.TryGetComponent(out DevotedLemurianController minion) && PetRegistry.Owns(master))
            {
                foreach (EggContribution egg in LemurProgress.For(minion).Offerings(minion)) Mark(egg);
                NewPets.Remove(minion);
                PetRegistry.Remove(master);
            }
            // The master is destroyed even when it was not a registered lemur.
            master.DestroyBody();
            NetworkServer.Destroy(master.gameObject);
            Flush();
        }

        // Clients view the player controller inventory with the lowest network id.
        internal static Inventory DisplayPool()
        {
            // On the server the Pool itself is returned.
            if (!Run.instance) return null;
            if (NetworkServer.active) return Pool;
            DevotionInventoryController current = null;
            // A netId of 0 is skipped. Example: controllers with ids 15, 9 and 0 yield the one
            // with 9, matching the lowest-netId choice Load makes for the server Pool.
            foreach (DevotionInventoryController controller in Controllers)
                if (controller.netId.Value != 0 && (!current || controller.netId.Value < current.netId.Value)) current = controller;
            return current ? current.GetComponent<Inventory>() : null;
        }

        internal static void Bind(DevotionInventoryController controller)
        {
            // Adding a new controller requests a full refresh. The first bound controller supplies
            // the Pool, and each bound controller's minion inventory reference is replaced with
            // the Pool.
            if (!NetworkServer.active || !controller) return;
            if (OwnedControllers.Add(controller)) fullRefresh = true;
            if (!Pool) Pool = controller.GetComponent<Inventory>();
            InventoryField.SetValue(controller, Pool);
        }

        internal static DevotionInventoryController ForOwner(CharacterMaster owner, bool bind = true)
        {
            // An existing controller for the owner is reused; otherwise the native prefab is
            // instantiated, given the owner and player team so Controllers includes it, and
            // spawned on the network.
            var controller = Controllers.FirstOrDefault(x => x.SummonerMaster == owner);
            if (!controller)
            {
                GameObject controllerObject = UnityEngine.Object.Instantiate(
                    LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/DevotionMinionInventory"));
                controller = controllerObject.GetComponent<DevotionInventoryController>();
                controller.SummonerMaster = owner;
                controllerObject.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
                NetworkServer.Spawn(controllerObject);
            }
            // Passing bind false lets Load choose the Pool before any controller is bound.
            if (bind) Bind(controller);
            return controller;
        }

        /// <summary>
        /// ItemIndex.None, which FindItemIndex returns for unknown names, is never queued.
        /// </summary>
        internal static void Mark(ItemIndex index)
        {
            if (index != ItemIndex.None) Dirty.Add(index);
        }

        internal static void Mark(EggContribution egg)
        {
            if (egg != null) Mark(ItemCatalog.FindItemIndex(egg.Item));
        }

        /// <summary>
        /// Living lemurs' records followed by every retired record, including zero-stack ones.
        /// </summary>
        private static IEnumerable<EggContribution> AllOfferings() => Minions.SelectMany(pet => LemurProgress.For(pet).Offerings(pet)).Concat(Retired);

        internal static void Refresh()
        {
            fullRefresh = true;
            Flush();
        }

        // Reconcile only changed offerings, or all of them after a full refresh.
        internal static void Flush()
        {
            // On clients, during a nested call, while ProperSave is loading, or without a Pool,
            // nothing happens and marks stay queued.
            if (!NetworkServer.active || refreshing || Loading.IsLoading || !Pool) return;
            if (!fullRefresh && Dirty.Count == 0 && NewPets.Count == 0) return;
            refreshing = true;
            try
            {
                // Repeats until nothing is queued; marks or bindings made during a pass are picked
                // up by the next iteration.
                while (fullRefresh || Dirty.Count != 0 || NewPets.Count != 0)
                {
                    bool all = fullRefresh;
                    fullRefresh = false;
                    // In a partial pass, dirty indices become item names with invalid indices
                    // dropped; ordinal comparison matches record names exactly.
                    HashSet<string> names = all ? null : new HashSet<string>(Dirty.Select(ItemCatalog.GetItemDef).Where(def => def).Select(def => def.name), StringComparer.Ordinal);
                    // Totals is keyed by item name, as the lookups below show.
                    var desired = GrowthRules.Totals(all ? AllOfferings() : AllOfferings().Where(egg => names.Contains(egg.Item)));
                    // A full pass covers every item the pool has acquired, every desired item and
                    // the harness, so items whose records vanished fall to zero. Example: the pool
                    // holds 2 of an item no record names; it gets count 0 and both stacks are
                    // removed.
                    ItemIndex[] indices = all
                        ? Pool.itemAcquisitionOrder.Concat(desired.Keys.Select(ItemCatalog.FindItemIndex)).Append(CU8Content.Items.LemurianHarness.itemIndex).Distinct().ToArray()
                        : Dirty.ToArray();
                    // Cleared after the snapshot so marks added later in this pass survive for the
                    // next iteration.
                    Dirty.Clear();

                    foreach (ItemIndex index in indices)
                    {
                        ItemDef def = ItemCatalog.GetItemDef(index);
                        if (!def) continue;
                        // An item missing from the totals gets 0 and is removed; the harness is
                        // always forced to exactly one.
                        desired.TryGetValue(def.name, out int count);
                        if (index == CU8Content.Items.LemurianHarness.itemIndex) count = 1;
                        SetCount(Pool, index, count);
                    }

                    var controllers = OwnedControllers.Where(controller => controller).ToArray();
                    // Snapshot of new pets so they get a null index list, meaning a full sync,
                    // while others only get the changed indices.
                    var newPets = new HashSet<DevotedLemurianController>(NewPets);
                    NewPets.Clear();
                    foreach (DevotedLemurianController minion in Minions.ToArray())
                        CompanionInventory.Sync(minion, Pool, all || newPets.Contains(minion) ? null : indices);

                    // Mirror the pool into the other owned controller inventories.
                    foreach (DevotionInventoryController controller in controllers)
                    {
                        Inventory inventory = controller.GetComponent<Inventory>();
                        if (inventory == Pool) continue;
                        // A full pass unions both acquisition orders so items present only in a
                        // mirror are zeroed too.
                        foreach (ItemIndex index in all ? Pool.itemAcquisitionOrder.Union(inventory.itemAcquisitionOrder).ToArray() : indices)
                        {
                            if (index == ItemIndex.None) continue;
                            SetCount(inventory, index, Pool.GetItemCountPermanent(index));
                        }
                    }
                }
            }
            finally { refreshing = false; }
        }

        private static void SetCount(Inventory inventory, ItemIndex index, int wanted)
        {
            // Works in deltas. Example: wanted 3 with 5 held removes 2; wanted 3 with 1 held gives
            // 2; equal counts make no call.
            int delta = wanted - inventory.GetItemCountPermanent(index);
            if (delta > 0) inventory.GiveItemPermanent(index, delta);
            else if (delta < 0) inventory.RemoveItemPermanent(index, -delta);
        }

        // Store the shared pool's counts together with the contribution records.
        internal static void Save(Dictionary<string, object> data)
        {
            // Nothing is written when there is no Pool and the plugin is inactive; with no Pool
            // the item map stays empty.
            if (!Pool && !Plugin.Active) return;
            var items = new Dictionary<string, int>();
            if (Pool)
                foreach (ItemIndex index in ItemCatalog.allItems)
                {
                    int count = Pool.GetItemCountPermanent(index);
                    // Only positive counts are stored, keyed by item name.
                    if (count > 0) items[ItemCatalog.GetItemDef(index).name] = count;
                }
            // Format 2 drives Load: format 0 triggers the legacy log, formats up to 0 drop
            // egocentrism data, and formats below 2 skip the pet id check.
            data[Plugin.Id] = new SavedPool
            {
                Items = items,
                Lemurs = ProgressSave.TakeSnapshot(),
                GrowthSequence = ItemGrowth.Sequence,
                Statistics = RunStatistics.Current.Snapshot(),
                Species = Companions.Current,
                LynxOrder = Companions.SaveLynxOrder(),
                HadPool = Pool,
                Format = 2,
                Retired = Retired.Where(egg => egg.Stacks > 0).Select(ProgressSave.Copy).ToList(),
                EgocentrismRemaining = TeamEgocentrism.Remaining
            };
        }

        internal static void Load(SaveFile file)
        {
            // Only the server restores; a save without this mod's data is left alone.
            if (!NetworkServer.active) return;
            SavedPool saved = file.TryGetModdedData<SavedPool>(Plugin.Id);
            if (saved == null) return;

            // The retired ledger is replaced, not merged.
            Retired.Clear();
            if (saved.Retired != null) Retired.AddRange(saved.Retired);
            TeamEgocentrism.Restore(saved.Format <= 0 ? null : saved.EgocentrismRemaining);
            if (saved.Format == 0 && saved.HadPool)
                Plugin.Log("Legacy shared pool loaded. Contributions of previously dead pets are unavailable.");
            ItemGrowth.Sequence = saved.GrowthSequence;
            RunStatistics.Current = saved.Statistics ?? new LemurRunStatistics();
            Companions.Restore(saved.Species, saved.LynxOrder);

            // A save that never had a pool and holds no items or lemur records needs no
            // controllers.
            if (!saved.HadPool && saved.Items.Count == 0 && saved.Lemurs.Count == 0) return;

            // Only controllers summoned by player masters are eligible; if none exist one is
            // created for the first player with a master, and restoring throws when there is none.
            var controllers = Controllers.Where(controller => controller.SummonerMaster && controller.SummonerMaster.playerCharacterMasterController).ToArray();
            if (controllers.Length == 0)
            {
                PlayerCharacterMasterController owner = PlayerCharacterMasterController.instances.FirstOrDefault(x => x.master);
                if (!owner) throw new InvalidOperationException("Cannot restore MelraBex inventory without a player master.");
                ForOwner(owner.master);
                controllers = Controllers.Where(controller => controller.SummonerMaster && controller.SummonerMaster.playerCharacterMasterController).ToArray();
            }
            // Pool is set before binding so Bind keeps this lowest-netId choice instead of
            // whichever controller comes first.
            Pool = controllers.OrderBy(x => x.netId.Value).First().GetComponent<Inventory>();
            foreach (DevotionInventoryController controller in controllers) Bind(controller);

            // Lemurs come from the tracked set because they are re-registered here.
            foreach (DevotedLemurianController minion in Candidates.ToArray())
            {
                CharacterMaster owner = minion.GetComponent<CharacterMaster>().minionOwnership.ownerMaster;
                DevotionInventoryController controller = Controllers.FirstOrDefault(x => x.SummonerMaster == owner);
                // An owner without a controller gets one created and bound.
                if (!controller && owner) controller = ForOwner(owner);
                // Format 2 saves require a pet id before re-registering; older saves accept any
                // lemur owned by a player.
                if (owner && owner.playerCharacterMasterController &&
                    (saved.Format < 2 || !string.IsNullOrEmpty(LemurProgress.For(minion).Data.PetId)))
                {
                    ControllerField.SetValue(minion, controller ? controller : controllers[0]);
                    Register(minion);
                }
            }
            // The harness is excluded because Flush always pins it to one.
            var totals = saved.Items.Where(pair => pair.Key != CU8Content.Items.LemurianHarness.name).ToDictionary(pair => pair.Key, pair => pair.Value);
            var offerings = AllOfferings().ToArray();
            // Records returned by reconciliation join the retired ledger, and the lossy flag
            // reports totals the records could not fully cover.
            var retained = GrowthRules.ReconcileSavedTotals(offerings, totals, out bool lossy);
            Retired.AddRange(retained);
            if (lossy) Plugin.Log("Reconciled saved pool counts with incomplete contribution records; unassigned stacks do not grow or drop.");
            RunStatistics.ObservePeak();
            // Requests a full reconcile of the pool, lemurs and mirrors from the restored records.
            Refresh();
            Plugin.Log("Restored shared inventory from ProperSave");
        }

        internal static void Reset()
        {
            // On the server the owned controller objects are destroyed; all static state is
            // cleared everywhere.
            if (NetworkServer.active)
                foreach (DevotionInventoryController controller in OwnedControllers)
                    if (controller) NetworkServer.Destroy(controller.gameObject);
            OwnedControllers.Clear();
            PetRegistry.Reset();
            TrackedMinions.Clear();
            Retired.Clear();
            TeamEgocentrism.Restore(null);
            Pool = null;
            refreshing = false;
            Dirty.Clear();
            NewPets.Clear();
            fullRefresh = false;
            ItemGrowth.Sequence = 0;
        }

        /// <summary>
        /// Runs before any master is destroyed; a registered lemur not already retired moves its
        /// records to the retired ledger and its lifetime is recorded.
        /// </summary>
        [HarmonyPatch(typeof(CharacterMaster), "OnDestroy")]
        private static class ForgetPet
        {
            private static void Prefix(CharacterMaster __instance)
            {
                if (NetworkServer.active && PetRegistry.Owns(__instance) &&
                    __instance.TryGetComponent(out DevotedLemurianController minion))
                {
                    NewPets.Remove(minion);
                    PetRegistry.SetAlive(__instance, false);
                    LemurProgress retiring = LemurProgress.For(minion);
                    // The flag stops a lemur retired by the death patch from adding its records
                    // twice.
                    if (!retiring.Retired)
                    {
                        Retired.AddRange(retiring.Offerings(minion));
                        RunStatistics.RecordPetLife(retiring.Data);
                        retiring.Retired = true;
                    }
                }
                // Registry removal happens for every destroyed master.
                PetRegistry.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(CharacterMaster), "OnEnable")]
        private static class TrackMinion
        {
            private static void Postfix(CharacterMaster __instance)
            {
                if (__instance.TryGetComponent(out DevotedLemurianController minion)) TrackedMinions.Add(minion);
            }
        }

        [HarmonyPatch(typeof(CharacterMaster), "OnDisable")]
        private static class UntrackMinion
        {
            private static void Postfix(CharacterMaster __instance)
            {
                if (__instance.TryGetComponent(out DevotedLemurianController minion)) TrackedMinions.Remove(minion);
            }
        }

        [HarmonyPatch(typeof(DevotionInventoryController), "GiveItem")]
        private static class NativeOffering
        {
            /// <summary>
            /// On an owned controller the native give is skipped and the item is only marked, so
            /// its count comes from the records at the next Flush.
            /// </summary>
            private static bool Prefix(DevotionInventoryController __instance, ItemIndex itemIndex)
            {
                if (!NetworkServer.active || !OwnedControllers.Contains(__instance)) return true;
                Mark(itemIndex);
                return false;
            }
        }

        // Minions normally create their owner's controller independently. Use the shared inventory instead.
        [HarmonyPatch(typeof(DevotionInventoryController), "GetOrCreateDevotionInventoryController")]
        private static class BindInventory
        {
            /// <summary>
            /// Player summoners get the shared controller from ForOwner; other summoners fall back
            /// to native code.
            /// </summary>
            private static bool Prefix(Interactor summoner, ref DevotionInventoryController __result)
            {
                if (!NetworkServer.active || !summoner) return true;
                CharacterMaster owner = summoner.GetComponent<CharacterBody>()?.master;
                if (!owner || !owner.playerCharacterMasterController) return true;
                __result = ForOwner(owner);
                return false;
            }
        }

        // While ProperSave loads this mod's data, reuse or create the owner's controller without binding it yet.
        [HarmonyPatch]
        private static class RestoreController
        {
            /// <summary>
            /// The ProperSave method is resolved by name.
            /// </summary>
            private static MethodBase TargetMethod() => AccessTools.Method("ProperSave.Data.CharacterMasterData:GetDevotionInventoryController");

            private static bool Prefix(CharacterMaster master, ref DevotionInventoryController __result)
            {
                // Only intercepts while loading a save that holds this mod's data.
                if (!NetworkServer.active || !Loading.IsLoading || !master || Loading.CurrentSave?.TryGetModdedData<SavedPool>(Plugin.Id) == null) return true;
                __result = ForOwner(master, bind: false);
                return false;
            }
        }

        [HarmonyPatch(typeof(DevotionInventoryController), "UpdateAllMinions")]
        private static class UpdateInventory
        {
            /// <summary>
            /// Owned controllers never run the native update; without evolving or while loading
            /// nothing happens at all.
            /// </summary>
            private static bool Prefix(DevotionInventoryController __instance, bool shouldEvolve)
            {
                if (!NetworkServer.active || !OwnedControllers.Contains(__instance)) return true;
                if (!shouldEvolve || Loading.IsLoading) return false;
                // shouldEvolve is always true here, so this is whatever BeginBatch returns;
                // completed tells EndBatch whether the loop finished without throwing.
                bool batch = shouldEvolve && ItemGrowth.BeginBatch();
                bool completed = false;
                try
                {
                    foreach (DevotedLemurianController minion in Minions.ToArray())
                    {
                        CharacterMaster master = minion.GetComponent<CharacterMaster>();
                        CharacterBody body = master.GetBody();
                        // Only living lemurs of this controller's summoner that are bound to this
                        // very controller grow and evolve.
                        if (body && body.healthComponent.alive && master.minionOwnership.ownerMaster == __instance.SummonerMaster &&
                            ControllerField.GetValue(minion) as DevotionInventoryController == __instance)
                        {
                            LemurProgress.CollectGrowth(minion);
                            CompanionInventory.Advance(__instance, minion, body);
                            // Both boost items are marked so Flush reconciles them after growth.
                            Mark(RoR2Content.Items.BoostHp.itemIndex);
                            Mark(RoR2Content.Items.BoostDamage.itemIndex);
                            LemurProgress.EvolveAspects(minion);
                        }
                    }
                    completed = true;
                }
                finally { ItemGrowth.EndBatch(batch, completed); }
                return false;
            }

            /// <summary>
            /// Harmony runs postfixes even when the prefix skipped the original, so this flushes
            /// after the batch unless a batch is still active.
            /// </summary>
            private static void Postfix(DevotionInventoryController __instance)
            {
                if (OwnedControllers.Contains(__instance) && !ItemGrowth.BatchActive) Flush();
            }
        }

        [HarmonyPatch(typeof(DevotedLemurianController), "OnDevotedBodyDead")]
        private static class Death
        {
            /// <summary>
            /// Reflection on the native extra-life behaviour and its pending item transformation.
            /// </summary>
            private static readonly Type RevivalBehavior = AccessTools.Inner(typeof(CharacterMaster), "ExtraLifeServerBehavior");
            private static readonly FieldInfo Transformation = AccessTools.Field(RevivalBehavior, "pendingTransformation");

            /// <summary>
            /// Unregistered lemurs, lemurs on unowned controllers, or no Pool fall back to native
            /// death handling.
            /// </summary>
            private static bool Prefix(DevotedLemurianController __instance)
            {
                CharacterMaster master = __instance.GetComponent<CharacterMaster>();
                if (!NetworkServer.active || !Pool || !PetRegistry.Owns(master) ||
                    !(ControllerField.GetValue(__instance) is DevotionInventoryController controller) || !OwnedControllers.Contains(controller))
                    return true;
                // Consume each death only once per body.
                LemurProgress progress = LemurProgress.For(__instance);
                CharacterBody deathBody = master.GetBody();
                // A retired lemur, or a repeat call for the same body, is ignored.
                if (progress.Retired || deathBody && ReferenceEquals(progress.LastDeathBody, deathBody)) return false;
                progress.LastDeathBody = deathBody;
                PetRegistry.SetAlive(master, false);
                // A pending extra life is not a death: if the revival took a permanent stack, that
                // item is spent from the records and flushed, and the lemur stays unretired.
                if (master.IsExtraLifePendingServer())
                {
                    var revival = master.GetComponent(RevivalBehavior);
                    if (revival && Transformation.GetValue(revival) is Inventory.ItemTransformation.TakeResult transformation &&
                        transformation.takenItem.stackValues.permanentStacks > 0)
                    {
                        LemurProgress.SpendRevivalItem(__instance, transformation.takenItem.itemIndex);
                        Flush();
                    }
                    return false;
                }
                EggContribution[] retired = progress.Offerings(__instance).ToArray();
                RunStatistics.RecordPetLife(progress.Data);
                progress.Retired = true;
                // Visible stacks before and after the flush give the items lost, clamped so a gain
                // never counts as negative.
                int before = RunStatistics.CountVisibleStacks(Pool);
                // Under RemoveContribution each record is removed at once; otherwise the records
                // join the retired ledger.
                if (Plugin.DeathItems.Value == DeathPolicy.RemoveContribution)
                    foreach (EggContribution egg in retired) LemurProgress.RemoveContribution(egg, controller, deathBody);
                else Retired.AddRange(retired);
                // Under KeepUntilWipe, GrowthRules decides from whether any other lemur still
                // occupies a slot whether to take every retired record and remove it.
                if (Plugin.DeathItems.Value == DeathPolicy.KeepUntilWipe &&
                    GrowthRules.ClearsRetained(Plugin.DeathItems.Value, Minions.Any(x => x != __instance && PetRules.OccupiesSlot(PetRegistry.State(x.GetComponent<CharacterMaster>())))))
                    foreach (EggContribution egg in GrowthRules.TakeRetired(Retired))
                        LemurProgress.RemoveContribution(egg, controller, deathBody);
                Flush();
                RunStatistics.Current.ItemsLostOnDeath += Math.Max(0, before - RunStatistics.CountVisibleStacks(Pool));
                return false;
            }
        }
    }
}
