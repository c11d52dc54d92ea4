// Stand-in for ProperSave: saving a run to a JSON file and loading it back, players, minions and the mods' data included.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ProperSave.Data;
using ProperSave.SaveData;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace ProperSave
{
    public class SaveFile
    {
        internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
        public RunData runData;
        public List<PlayerData> players = new();
        public Dictionary<string, JsonElement> moddedData = new();
        /// <summary>Mods add their own data under their keys while a save is made.</summary>
        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        public void FillFromCurrentRun()
        {
            runData = RunData.Create(Run.instance);
            players = PlayerCharacterMasterController.instances.Select(player => PlayerData.Create(player.networkUser)).ToList();
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            moddedData = data.ToDictionary(pair => pair.Key, pair => JsonSerializer.SerializeToElement(pair.Value, pair.Value.GetType(), Json));
        }

        public T TryGetModdedData<T>(string key) => moddedData != null && moddedData.TryGetValue(key, out var element) ? element.Deserialize<T>(Json) : default;

        /// <summary>Writes the current run to a file.</summary>
        public static void Save(string path)
        {
            var file = new SaveFile();
            file.FillFromCurrentRun();
            File.WriteAllText(path, JsonSerializer.Serialize(file, Json));
        }
    }

    public static class Loading
    {
        public static bool IsLoading { get; private set; }
        public static SaveFile CurrentSave { get; private set; }
        public static event Action<SaveFile> OnLoadingEnded;
        internal static readonly List<IEnumerator> PendingInventories = new();

        private sealed class Loader : MonoBehaviour { }

        /// <summary>
        /// Starts a run with the saved players on the saved stage and restores each player with its
        /// minions; loading ends once every minion's inventory is back.
        /// </summary>
        public static void Load(string path)
        {
            var file = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), SaveFile.Json);
            var loader = new GameObject("ProperSaveLoader").AddComponent<Loader>();
            Object.DontDestroyOnLoad(loader.gameObject);
            loader.StartCoroutine(Restore(file, loader.gameObject));
        }

        private static IEnumerator Restore(SaveFile file, GameObject loader)
        {
            IsLoading = true;
            CurrentSave = file;
            var data = file.runData;
            var run = Run.Begin(file.players.Count, data.seed, data.devotion, data.expansions.Select(ExpansionCatalog.FindByName).Where(e => e));
            run.stageClearCount = data.stageClearCount;
            run.SetRunStopwatch(data.runStopwatch);
            run.LoadStage(SceneCatalog.FindSceneDef(data.sceneName) ?? run.NextStageScene());
            var users = NetworkUser.readOnlyInstancesList.ToArray();
            for (int i = 0; i < file.players.Count; i++) file.players[i].LoadPlayer(users[i]);
            foreach (var routine in PendingInventories.ToArray()) yield return routine;
            PendingInventories.Clear();
            IsLoading = false;
            OnLoadingEnded?.Invoke(file);
            CurrentSave = null;
            Object.Destroy(loader);
        }
    }
}

namespace ProperSave.SaveData
{
    public class RunData
    {
        public ulong seed;
        public int stageClearCount;
        public string sceneName;
        public bool devotion;
        public float runStopwatch;
        public List<string> expansions = new();

        public static RunData Create(Run run) => new()
        {
            seed = run.seed, stageClearCount = run.stageClearCount, sceneName = SceneCatalog.GetSceneDefForCurrentScene()?.cachedName,
            devotion = RunArtifactManager.instance.IsArtifactEnabled(CU8Content.Artifacts.Devotion), runStopwatch = run.GetRunStopwatch(),
            expansions = run.enabledExpansions.Select(expansion => expansion.name).ToList()
        };
    }

    public class DevotedLemurianData
    {
        public string itemName;
        public int evolutionLevel;
    }

    public class MinionData
    {
        public string masterName;
        public CharacterMasterData master;
        public DevotedLemurianData devotedLemurianData;

        public static MinionData Create(CharacterMaster master)
        {
            var devoted = master.GetComponent<DevotedLemurianController>();
            return new MinionData
            {
                masterName = master.name.Replace("(Clone)", ""),
                master = CharacterMasterData.Create(master),
                devotedLemurianData = devoted ? new DevotedLemurianData { itemName = ItemCatalog.GetItemDef(devoted.DevotionItem)?.name, evolutionLevel = devoted.DevotedEvolutionLevel } : null
            };
        }
    }

    public class PlayerData
    {
        public UserIDData userId;
        public CharacterMasterData master;

        public static PlayerData Create(NetworkUser networkUser) => new() { userId = UserIDData.Create(networkUser.id), master = CharacterMasterData.Create(networkUser.master) };

        /// <summary>Restores the player's master, then makes each saved minion again.</summary>
        public void LoadPlayer(NetworkUser networkUser)
        {
            var owner = networkUser.master;
            master.LoadMaster(owner, false);
            foreach (var minion in master.minions)
            {
                var prefab = MasterCatalog.FindMasterPrefab(minion.masterName);
                if (!prefab) continue;
                var minionMaster = Object.Instantiate(prefab).GetComponent<CharacterMaster>();
                minionMaster.teamIndex = TeamIndex.Player;
                minionMaster.minionOwnership.SetOwner(owner);
                NetworkServer.Spawn(minionMaster.gameObject);
                if (minion.devotedLemurianData != null && minionMaster.TryGetComponent(out DevotedLemurianController devoted))
                {
                    devoted.DevotionItem = ItemCatalog.FindItemIndex(minion.devotedLemurianData.itemName ?? "");
                    devoted.DevotedEvolutionLevel = minion.devotedLemurianData.evolutionLevel;
                    devoted.controller = CharacterMasterData.GetDevotionInventoryController(owner);
                }
                minion.master.LoadMaster(minionMaster, true);
            }
        }
    }
}

namespace ProperSave.Data
{
    public class UserIDData
    {
        public ulong steam;
        public string egs;
        public int subId;
        public static UserIDData Create(NetworkUserId userId) => new() { steam = userId.value, egs = userId.strValue, subId = userId.subId };
    }

    public class CharacterMasterData
    {
        public string bodyName;
        public uint money;
        public Dictionary<string, int> items = new();
        public string equipment;
        public List<MinionData> minions = new();

        public static CharacterMasterData Create(CharacterMaster master) => new()
        {
            bodyName = master.bodyPrefab ? master.bodyPrefab.name : null,
            money = master.money,
            items = master.inventory.itemAcquisitionOrder.Where(index => master.inventory.GetItemCountPermanent(index) > 0)
                .ToDictionary(index => ItemCatalog.GetItemDef(index).name, master.inventory.GetItemCountPermanent),
            equipment = EquipmentCatalog.GetEquipmentDef(master.inventory.currentEquipmentIndex)?.name,
            minions = master.playerCharacterMasterController
                ? Object.FindObjectsOfType<CharacterMaster>().Where(minion => minion.minionOwnership.ownerMaster == master && minion.GetBody())
                    .OrderBy(minion => minion.netId.Value).Select(MinionData.Create).ToList()
                : new List<MinionData>()
        };

        /// <summary>A player gets its items back at once; a minion gets a body beside its owner and its items over the next frame.</summary>
        public void LoadMaster(CharacterMaster master, bool isMinion)
        {
            master.money = money;
            var body = BodyCatalog.FindBodyPrefab(bodyName ?? "");
            if (body) master.bodyPrefab = body;
            master.inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex(equipment ?? ""), master.inventory.activeEquipmentLocation);
            if (!isMinion)
            {
                foreach (var pair in items) master.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex(pair.Key), pair.Value - master.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex(pair.Key)));
                return;
            }
            Loading.PendingInventories.Add(LoadInventoryCoroutine(master, items));
            var ownerBody = master.minionOwnership.ownerMaster ? master.minionOwnership.ownerMaster.GetBody() : null;
            master.SpawnBody((ownerBody ? ownerBody.corePosition : Vector3.zero) + new Vector3(2f, 0f, 2f), Quaternion.identity);
        }

        internal static DevotionInventoryController GetDevotionInventoryController(CharacterMaster master) => DevotionInventoryController.ForSummoner(master);

        public static IEnumerator LoadInventoryCoroutine(CharacterMaster minionMaster, Dictionary<string, int> savedItems)
        {
            yield return null;
            foreach (var pair in savedItems)
            {
                var index = ItemCatalog.FindItemIndex(pair.Key);
                minionMaster.inventory.GiveItemPermanent(index, pair.Value - minionMaster.inventory.GetItemCountPermanent(index));
            }
        }
    }
}
