/*
 * Sets up a Risk of Rain 2 mod that binds its settings, installs Harmony patches and hooks run,
 * stage-generation and save/load events, then drives companion updates from FixedUpdate. Every
 * peer runs the ally-collision tick each physics step, while the host alone runs the per-step team
 * tick and a once-per-second follower tick. ProgressSave carries devoted Lemurian progress through
 * ProperSave. A save first clears its buffers, then records each owned minion as it is serialized,
 * then groups those records by player in minion order until TakeSnapshot hands them over. On load,
 * records are matched to minions by position, applied as each master loads, and the inventory
 * ledger is finished after ProperSave's own restore coroutine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HG.Coroutines;
using ProperSave;
using R2API.Networking;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex
{
    /// <summary>
    /// Choices for the "Items after death" setting, which defaults to KeepForRun.
    /// </summary>
    internal enum DeathPolicy { KeepForRun, RemoveContribution, KeepUntilWipe }

    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Id, "MelraBex", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id doubles as the Harmony instance id, the key for this mod's ProperSave data, and, with
        /// Version, the entry added to the network mod list.
        /// </summary>
        public const string Id = "obnetor.MelraBex";
        public const string Version = "0.2.15";

        /// <summary>
        /// Set first thing in Awake; Log reads it.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<bool> WithoutArtifact;
        internal static ConfigEntry<bool> KeepDrones, VoidProtection, InfestationProtection, GroundProtection;
        internal static ConfigEntry<bool> NoAllyCollision, HideAllyEffects, HideFloorClutter;
        internal static ConfigEntry<float> EggWeight, LeashDistance;
        internal static ConfigEntry<int> LemurVolume, EggLimit, LemurLimit, BossLimit;
        internal static ConfigEntry<bool> BossesUsePetSlots;
        internal static ConfigEntry<DeathPolicy> DeathItems;
        /// <summary>
        /// Counts down in fixed time for the once-per-second follower tick; it starts at zero, so
        /// the first host tick of a session runs Followers.Tick at once.
        /// </summary>
        float timer;
        Harmony harmony;

        /// <summary>
        /// Unity's object bool checks make this false between runs or after teardown; when a run
        /// exists, eggs are active either because the setting allows them without Devotion or
        /// because Devotion is enabled.
        /// </summary>
        internal static bool Active => Run.instance
            && RunArtifactManager.instance
            && (WithoutArtifact.Value || RunArtifactManager.instance.IsArtifactEnabled(CU8Content.Artifacts.Devotion));

        void Awake()
        {
            Instance = this;
            // Suspends writing the config file so the many binds, migrations and removals below
            // don't each trigger a save; it is restored and saved once at the end of Awake.
            Config.SaveOnConfigSet = false;
            Settings.MigrateGroups(Config);
            Settings.RemoveObsolete(Config, "Visual effects", "Settings language");
            // Each Bind takes section, key, default, an English and a Russian description, and a
            // factory for the in-game option built from the entry; trailing arguments give Russian
            // labels and, where present, the accepted value range.
            WithoutArtifact = Settings.Bind(Config, "Eggs and drones", "Without artifact", false,
                "Allow eggs without the Artifact of Devotion. Applies next run.",
                "Разрешить яйца без артефакта Преданности. Со следующего забега.",
                c => new CheckBoxOption(c), "Яйца", "Без артефакта");
            KeepDrones = Settings.Bind(Config, "Eggs and drones", "Keep drones", false,
                "Give drones a separate spawn budget. Applies next stage.",
                "Выделить дронам отдельный бюджет появления. Со следующего этапа.",
                c => new CheckBoxOption(c), "Яйца", "Оставлять дронов");
            EggWeight = Settings.Bind(Config, "Eggs and drones", "Egg weight", 1f,
                "Higher values spawn eggs more often. 0 disables eggs. Applies next stage.",
                "Чем выше вес, тем чаще появляются яйца. 0 отключает яйца. Со следующего этапа.",
                c => new SliderOption(c, new SliderConfig { min = 0, max = 100 }),
                "Яйца", "Частота яиц", null, new AcceptableValueRange<float>(0, 100));
            EggLimit = Settings.Bind(Config, "Eggs and drones", "Eggs per stage", 10,
                "Maximum eggs per stage. 0 disables eggs. Applies next stage.",
                "Максимум яиц на этапе. 0 отключает яйца. Со следующего этапа.",
                c => new IntSliderOption(c, new IntSliderConfig { min = 0, max = 100 }),
                "Яйца", "Максимум на этапе", null, new AcceptableValueRange<int>(0, 100));
            Companions.Configure(Config);
            // The accepted range has no upper bound, but the menu control only offers 0 to 32.
            LemurLimit = Settings.Bind(Config, "Companions", "Lemurians per player", 4,
                "0 means unlimited. At the limit, the egg adds its item to a random living companion of the same owner.",
                "0 снимает лимит. Сверх лимита предмет достаётся случайному живому питомцу владельца.",
                c => Settings.Number(c, 0, 32, null), "Яйца", "Лемуров на игрока", "Питомцев на игрока",
                new AcceptableValueRange<int>(0, int.MaxValue));
            // Unlike the other limits, -1 is a valid value here, so the range starts below zero.
            BossLimit = Settings.Bind(Config, "Companions", "Boss pets per player", 1,
                "-1 means unlimited. 0 disables boss eggs. At the boss limit, a boss egg can change an existing boss's form.",
                "-1 снимает лимит. 0 отключает яйца боссов. При достижении лимита яйцо может сменить форму уже приручённого босса.",
                c => Settings.Number(c, -1, 32, null), null, null, "Боссов на игрока",
                new AcceptableValueRange<int>(-1, int.MaxValue));
            BossesUsePetSlots = Settings.Bind(Config, "Companions", "Bosses count towards pet limit", true,
                "If disabled, each player can recruit bosses on top of their usual pet limit.",
                "Если выключено, каждый игрок может приручать боссов сверх общего лимита питомцев.",
                c => new CheckBoxOption(c), russianKey: "Боссы занимают места питомцев");
            LeashDistance = Settings.Bind(Config, "Companions", "Teleport distance", 100f,
                "Distance in meters to the living owner or nearest living player.",
                "Расстояние в метрах до живого владельца или ближайшего живого игрока.",
                c => new SliderOption(c, new SliderConfig { min = 20, max = 500 }),
                "Поведение", "Дистанция телепортации", null, new AcceptableValueRange<float>(20, 500));
            VoidProtection = Settings.Bind(Config, "Companions", "Void death protection", true,
                "Protect allied Lemurians from Void Death attacks.",
                "Защищает союзных лемуров от смертельных взрывов пустоты.",
                c => new CheckBoxOption(c), "Защита", "От взрыва пустоты");
            InfestationProtection = Settings.Bind(Config, "Companions", "Infestation protection", true,
                "Prevent Void Infestors from infecting allied Lemurians.",
                "Защищает союзных лемуров от заражения паразитами пустоты.",
                c => new CheckBoxOption(c), "Защита", "От заражения");
            GroundProtection = Settings.Bind(Config, "Companions", "Ground hazard protection", true,
                "Persistent ground hazards can damage allied Lemurians but cannot finish them off.",
                "Лужи и длительные наземные зоны наносят урон союзным лемурам, но не добивают их.",
                c => new CheckBoxOption(c), russianKey: "Защита от луж и наземных зон");
            AspectRules.Configure(Config);
            NoAllyCollision = Settings.Bind(Config, "Companions", "Disable ally collision", true,
                "Let players pass through allied creatures and drones.",
                "Позволяет игрокам проходить сквозь союзных существ и дронов.",
                c => new CheckBoxOption(c), russianKey: "Отключить коллизию с союзниками");
            // Runs before the Bind below, so whatever it moves from the old key is in place when
            // "Hide allied item effects" is bound.
            Settings.Migrate(Config,
                new ConfigDefinition("Visual effects", "Hide Lemurian item effects"),
                new ConfigDefinition("Visual effects", "Hide allied item effects"));
            HideAllyEffects = Settings.Bind(Config, "Visual effects", "Hide allied item effects", false,
                "Locally hide supported item visuals and auras from allied creatures and drones.",
                "Локально скрывает поддерживаемые эффекты предметов и ауры союзных существ и дронов.",
                c => new CheckBoxOption(c), "Графика", "Скрыть ауры лемуров", "Скрыть эффекты предметов союзников");
            HideFloorClutter = Settings.Bind(Config, "Visual effects", "Hide ground clutter", false,
                "Locally hide pickup particles, money packs and coin effects. Item models stay visible.",
                "Локально скрывает частицы подбираемых предметов, мешки золота и эффекты монет. Модели предметов видны.",
                c => new CheckBoxOption(c), russianKey: "Скрыть мусор на полу");
            LemurVolume = Settings.Bind(Config, "Visual effects", "Lemurian volume", 100,
                "Local volume of sounds emitted by allied Lemurians, including voices and attacks.",
                "Локальная громкость звуков союзных лемуров, включая голос и атаки.",
                c => new IntSliderOption(c, new IntSliderConfig { min = 0, max = 100 }),
                null, null, "Громкость лемуров", new AcceptableValueRange<int>(0, 100));
            DeathItems = Settings.Bind(Config, "Items", "Items after death", DeathPolicy.KeepForRun,
                "Choose when to remove a dead Lemurian's contribution. Revival still consumes its item.",
                "Когда убирать вклад погибшего лемура. Воскрешение расходует предмет как обычно.",
                c => new ChoiceOption(c), "Предметы", "После смерти");
            Settings.RemoveObsolete(Config, "Visual effects", "Read full logbook");
            // Called after every Settings.Bind above.
            Settings.Describe();
            ItemGrowth.Configure(Config);
            Config.SaveOnConfigSet = true;
            Config.Save();
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // ProperSave hooks nested in ProgressSave.
            harmony = new Harmony(Id);
            harmony.PatchAll();
            SpecialInteractableContent.Install();
            RunStatistics.Install();
            SceneDirector.onGenerateInteractableCardSelection += Spawning.Generate;
            Run.onRunDestroyGlobal += EndRun;
            // Both are ProperSave events: saving gathers shared-inventory data, and the end of
            // loading restores it.
            SaveFile.OnGatherSaveData += SharedInventory.Save;
            Loading.OnLoadingEnded += SharedInventory.Load;
            // Appending Id;Version puts this mod into the game's network mod list used for
            // multiplayer compatibility checks.
            NetworkModCompatibilityHelper.networkModList =
                NetworkModCompatibilityHelper.networkModList.Concat(new[] { Id + ";" + Version });
            Logger.LogInfo("MelraBex " + Version + " loaded");
        }
        void FixedUpdate()
        {
            // Runs before the host gate below, so every peer, clients included, updates
            // player-ally collision.
            PlayerAllyCollision.Tick();
            // Everything after this is host-only and paused while ProperSave is loading a run.
            if (!NetworkServer.active || !Run.instance || Loading.IsLoading)
                return;

            TeamEgocentrism.Tick(Time.fixedDeltaTime);
            // At the default 0.02 s fixed step, the timer drops from 1 to 0 after 50 steps, so
            // Followers.Tick runs about once per second of simulated time.
            timer -= Time.fixedDeltaTime;
            if (timer > 0)
                return;
            timer = 1;
            Followers.Tick();
        }
        /// <summary>
        /// Clears run-scoped static state when any run is destroyed, so the next run starts empty.
        /// </summary>
        void EndRun(Run run)
        {
            RunStatistics.Reset();
            SharedInventory.Reset();
            Spawning.Reset();
        }
        internal static void Log(string message) => Instance.Logger.LogInfo(message);
    }

    /// <summary>
    /// All state here is static, shared across the Harmony patch classes below, and meaningful only
    /// between the matching begin and end of a save or load.
    /// </summary>
    static class ProgressSave
    {
        /// <summary>
        /// Keyed by the MinionData instance ProperSave just created, so SavePlayer can find each
        /// record while walking the player's minion list.
        /// </summary>
        static readonly Dictionary<ProperSave.SaveData.MinionData, SavedLemur> Captured = new();
        /// <summary>
        /// Each list lines up with that player's saved minion list by index, with null for minions
        /// that have no record.
        /// </summary>
        static readonly Dictionary<string, List<SavedLemur>> Players = new();
        /// <summary>
        /// Maps each minion's saved master data to its record; filled by RestorePlayer and read by
        /// RestoreMaster while a player loads.
        /// </summary>
        static readonly Dictionary<ProperSave.Data.CharacterMasterData, SavedLemur> Restoring = new();

        /// <summary>
        /// For example, a nonzero steam id 5 with subId 0 yields "steam:5:0"; a zero steam id falls
        /// back to the egs id, as in "egs:abc:0".
        /// </summary>
        internal static string Key(ProperSave.Data.UserIDData id) => id.steam != 0
            ? $"steam:{id.steam}:{id.subId}"
            : $"egs:{id.egs}:{id.subId}";
        /// <summary>
        /// Copies the per-player map and then clears both buffers, so the caller keeps this save's
        /// records and a later save starts fresh; the lists themselves are shared with the
        /// snapshot, not duplicated.
        /// </summary>
        internal static Dictionary<string, List<SavedLemur>> TakeSnapshot()
        {
            var snapshot = new Dictionary<string, List<SavedLemur>>(Players);
            Players.Clear();
            Captured.Clear();
            return snapshot;
        }
        /// <summary>
        /// Returns null for null, otherwise a new EggContribution with each listed field assigned
        /// from the source.
        /// </summary>
        internal static EggContribution Copy(EggContribution egg) => egg == null ? null : new EggContribution
        {
            Item = egg.Item,
            Stacks = egg.Stacks,
            Bosses = egg.Bosses,
            LastAward = egg.LastAward,
            PetId = egg.PetId,
            OwnerId = egg.OwnerId,
            Unassigned = egg.Unassigned,
            Printed = egg.Printed,
            Converted = egg.Converted
        };

        [HarmonyPatch(typeof(SaveFile), nameof(SaveFile.FillFromCurrentRun))]
        static class BeginSave
        {
            /// <summary>
            /// Clears leftovers before ProperSave fills a save, so records from an earlier or
            /// failed save cannot leak into this one.
            /// </summary>
            static void Prefix()
            {
                Captured.Clear();
                Players.Clear();
            }
        }

        [HarmonyPatch(typeof(ProperSave.SaveData.MinionData), nameof(ProperSave.SaveData.MinionData.Create), typeof(CharacterMaster))]
        static class SaveMinion
        {
            static void Postfix(CharacterMaster master, ProperSave.SaveData.MinionData __result)
            {
                // Only minions the registry owns, that ProperSave saved with devoted Lemurian data
                // and that carry a DevotedLemurianController are recorded; others get no entry and
                // show up as null in SavePlayer.
                if (!PetRegistry.Owns(master) || __result.devotedLemurianData == null
                    || !master.TryGetComponent(out DevotedLemurianController minion))
                    return;

                var progress = LemurProgress.For(minion);
                // AliveSeconds folds in the current life's elapsed run time, and contributions and
                // aspects go into new lists, so later changes to the live minion don't alter the
                // saved record.
                Captured[__result] = new SavedLemur
                {
                    PetId = progress.Data.PetId,
                    OwnerId = progress.Data.OwnerId,
                    Retired = progress.Retired,
                    LifeObserved = progress.Data.LifeObserved,
                    AliveSeconds = progress.Data.AliveSeconds + progress.Life.Elapsed(PetRegistry.RunTime),
                    StagesSurvived = progress.Data.StagesSurvived,
                    AppliedItems = CompanionInventory.Snapshot(master.GetComponent<DevotedLemurianController>()),
                    SpentOriginal = progress.Data.SpentOriginal,
                    Original = Copy(progress.GetOriginal(minion)),
                    Contributions = progress.Data.Contributions.Select(Copy).ToList(),
                    NativeAspect = progress.Data.NativeAspect,
                    Aspects = new List<string>(progress.Data.Aspects)
                };
            }
        }

        [HarmonyPatch(typeof(ProperSave.SaveData.PlayerData), nameof(ProperSave.SaveData.PlayerData.Create))]
        static class SavePlayer
        {
            static void Postfix(ProperSave.SaveData.PlayerData __result)
            {
                // Select keeps the order of master.minions, which is what lets RestorePlayer match
                // records to minions by index.
                var records = __result.master.minions.Select(minion =>
                    Captured.TryGetValue(minion, out var data) ? data : null).ToList();
                // A player with no recorded minions gets no key at all.
                if (records.Any(data => data != null))
                    Players[Key(__result.userId)] = records;
            }
        }

        [HarmonyPatch(typeof(ProperSave.SaveData.PlayerData), nameof(ProperSave.SaveData.PlayerData.LoadPlayer), typeof(NetworkUser))]
        static class RestorePlayer
        {
            static void Prefix(ProperSave.SaveData.PlayerData __instance)
            {
                // Clears first so records from a previous player never apply to this one.
                Restoring.Clear();
                var pool = Loading.CurrentSave?.TryGetModdedData<SavedPool>(Plugin.Id);
                // If the saved list length differs from this player's minion count, index matching
                // can't be trusted, so the whole player is skipped and their minions load without
                // restored progress.
                if (pool?.Lemurs == null || !pool.Lemurs.TryGetValue(Key(__instance.userId), out var records)
                    || records.Count != __instance.master.minions.Count)
                    return;
                for (var i = 0; i < records.Count; i++)
                {
                    var master = __instance.master.minions[i];
                    // Minions without devoted Lemurian data are skipped even when a record exists
                    // at that index.
                    if (records[i] != null && master.devotedLemurianData != null)
                        Restoring[master.master] = records[i];
                }
            }

            /// <summary>
            /// Runs after LoadPlayer whether it succeeds or throws and returns the exception
            /// unchanged, so Restoring never outlives one player's load.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                Restoring.Clear();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ProperSave.Data.CharacterMasterData), nameof(ProperSave.Data.CharacterMasterData.LoadMaster),
            typeof(CharacterMaster), typeof(bool))]
        static class RestoreMaster
        {
            /// <summary>
            /// The restore branch only matches masters loaded during RestorePlayer's LoadPlayer
            /// call; the alternate-body step below runs for any devoted minion.
            /// </summary>
            static void Postfix(ProperSave.Data.CharacterMasterData __instance, CharacterMaster master)
            {
                if (!master.TryGetComponent(out DevotedLemurianController minion))
                    return;
                if (Restoring.TryGetValue(__instance, out var data))
                {
                    var progress = LemurProgress.For(minion);
                    // Replaces the minion's progress wholesale with the saved record, including
                    // pet id, owner and contributions, then restores the inventory ledger from the
                    // applied items.
                    progress.Data = data;
                    progress.Retired = data.Retired;
                    CompanionInventory.RestoreLedger(minion, data.AppliedItems);
                }
                if (!Companions.IsAlternateBody(master.bodyPrefab))
                    return;
                // Minions in an alternate body get their body handling and AI drivers reapplied
                // for that prefab after ProperSave has set the master up.
                master.SetBaseBodyHandlingConfig(null, master.bodyPrefab, true);
                Companions.ApplyDrivers(master, master.bodyPrefab);
            }
        }

        [HarmonyPatch(typeof(ProperSave.Data.CharacterMasterData), nameof(ProperSave.Data.CharacterMasterData.LoadInventoryCoroutine))]
        static class RestoreInventory
        {
            static void Postfix(CharacterMaster minionMaster, ref System.Collections.IEnumerator __result)
            {
                if (!minionMaster.TryGetComponent(out DevotedLemurianController minion))
                    return;
                // BeginRestore runs before ProperSave's coroutine starts, and the wrapped
                // enumerator makes FinishRestore run only after it completes.
                CompanionInventory.BeginRestore(minion);
                __result = Finish(__result, minion, Run.instance);
            }

            /// <summary>
            /// Passes through every step of the original coroutine, then finishes the restore only
            /// if the minion still exists and the same run is active, so a run ended mid-load is
            /// not touched.
            /// </summary>
            static System.Collections.IEnumerator Finish(System.Collections.IEnumerator original,
                DevotedLemurianController minion, Run run)
            {
                while (original.MoveNext())
                    yield return original.Current;
                if (minion && run && Run.instance == run)
                    CompanionInventory.FinishRestore(minion);
            }
        }
    }
}
