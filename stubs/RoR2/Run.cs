// Stand-in for RoR2's run flow: application start, content loading, runs, artifacts, stages, boss groups, game over, language, networking helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG.Coroutines;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>The game's start: its content, the mods' content packs and the catalogs.</summary>
    public static class RoR2Application
    {
        public static void LoadContent()
        {
            // In Unity's networking both flags are read-only and only report a started server or
            // client; here they are set directly, so the process counts as host and client without
            // any connection being opened.
            NetworkServer.active = NetworkClient.active = true;
            ClientScene.readyConnection = new NetworkConnection();
            GameContent.Build();
            DevotionInventoryController.Init();
            Language.SetCurrentLanguage("en");
            ContentManager.LoadContent();
            EliteCatalog.availability.MakeAvailable();
            AkSoundEngine.Init();
        }
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public ulong seed;
        public int stageClearCount;
        public bool isRunWeekly, isRunStopwatchPaused;
        public Xoroshiro128Plus runRng, treasureRng;
        public readonly List<ExpansionDef> enabledExpansions = new();
        private float runStopwatch;
        private Guid uniqueId;
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;

        private void Awake() => instance = this;
        private void FixedUpdate() { if (!isRunStopwatchPaused) runStopwatch += Time.fixedDeltaTime; }

        private void OnDestroy()
        {
            if (instance != this) return;
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
        }

        public float GetRunStopwatch() => runStopwatch;
        public void SetRunStopwatch(float seconds) => runStopwatch = seconds;
        public Guid GetUniqueId() => uniqueId;
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);
        /// <summary>Costs grow with the stages cleared.</summary>
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Math.Pow(1f + 0.3f * stageClearCount, 1.25));
        public GameObject GetTeleportEffectPrefab(GameObject objectToTeleport) => LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeleportOutBoom");

        /// <summary>Starts a run with its players; the first stage is loaded separately.</summary>
        public static Run Begin(int playerCount, ulong seed, bool devotion, IEnumerable<ExpansionDef> expansions)
        {
            var runObject = new GameObject("Run", typeof(NetworkIdentity));
            DontDestroyOnLoad(runObject);
            var run = runObject.AddComponent<Run>();
            run.seed = seed;
            run.runRng = new Xoroshiro128Plus(seed);
            run.treasureRng = new Xoroshiro128Plus(run.runRng.nextUlong);
            var bytes = new byte[16];
            BitConverter.GetBytes(run.runRng.nextUlong).CopyTo(bytes, 0);
            BitConverter.GetBytes(run.runRng.nextUlong).CopyTo(bytes, 8);
            run.uniqueId = new Guid(bytes);
            run.enabledExpansions.AddRange(expansions);
            UnityEngine.Random.InitState((int)seed);
            runObject.AddComponent<TeamManager>();
            runObject.AddComponent<RunArtifactManager>();
            NetworkServer.Spawn(runObject);
            for (int i = 0; i < playerCount; i++)
            {
                var user = new GameObject("NetworkUser", typeof(NetworkIdentity)).AddComponent<NetworkUser>();
                DontDestroyOnLoad(user.gameObject);
                user.id = new NetworkUserId { value = 76561198000000001UL + (ulong)i };
                user.userName = "p" + (i + 1);
                var master = Instantiate(MasterCatalog.FindMasterPrefab("CommandoMaster")).GetComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.GetComponent<PlayerCharacterMasterController>().networkUser = user;
                user.master = master;
                NetworkServer.Spawn(user.gameObject);
                NetworkServer.Spawn(master.gameObject);
            }
            onRunStartGlobal?.Invoke(run);
            RunArtifactManager.instance.SetArtifactEnabledServer(CU8Content.Artifacts.Devotion, devotion);
            return run;
        }

        /// <summary>The stage after this one: the named scene, or the next of the normal stages in turn.</summary>
        public SceneDef NextStageScene() => GameContent.StageOrder[stageClearCount % GameContent.StageOrder.Length];

        /// <summary>Completes the current stage and loads the next.</summary>
        public void AdvanceStage(SceneDef nextScene)
        {
            if (Stage.instance)
            {
                Stage.instance.Complete();
                if (!Stage.instance.sceneDef.preventStageAdvanceCounter) stageClearCount++;
            }
            LoadStage(nextScene ?? NextStageScene());
        }

        /// <summary>
        /// Replaces the scene: the stopwatch stands still on an intermission stage, the masters of
        /// the player team stay and respawn their bodies, the players at the start and their
        /// minions beside them, then the director populates.
        /// </summary>
        public void LoadStage(SceneDef scene)
        {
            Engine.UnloadScene();
            SceneCatalog.currentSceneDef = scene;
            isRunStopwatchPaused = scene.sceneType == SceneType.Intermission;
            new GameObject("Stage", typeof(NetworkIdentity)).AddComponent<Stage>().sceneDef = scene;
            var info = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            info.groundNodes = ScriptableObject.CreateInstance<Navigation.NodeGraph>();
            if (scene.hasAirNodes) { info.airNodes = ScriptableObject.CreateInstance<Navigation.NodeGraph>(); info.airNodes.height = 10f; }
            new GameObject("DirectorCore").AddComponent<DirectorCore>();
            var players = PlayerCharacterMasterController.instances.ToArray();
            for (int i = 0; i < players.Length; i++) players[i].master.Respawn(new Vector3(i * 3f, 0f, 0f), Quaternion.identity);
            if (!scene.playersOnly)
                foreach (var master in FindObjectsOfType<CharacterMaster>().OrderBy(m => m.netId.Value))
                {
                    var owner = master.minionOwnership.ownerMaster;
                    if (master.teamIndex != TeamIndex.Player || master.playerCharacterMasterController || !owner || master.GetBody() || master.IsExtraLifePendingServer()) continue;
                    var ownerBody = owner.GetBody();
                    master.Respawn((ownerBody ? ownerBody.corePosition : Vector3.zero) + new Vector3(2f, 0f, 2f), Quaternion.identity);
                }
            if (scene.interactableCredit < 0) return;
            var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
            director.interactableCredit = scene.interactableCredit;
            director.interactableSelection = GameContent.InteractableSelection;
            director.lumerianEgg = GameContent.EggCard;
            director.rng = new Xoroshiro128Plus(seed ^ (ulong)stageClearCount * 0x9E3779B97F4A7C15UL ^ (ulong)scene.cachedName.Length);
            director.PopulateScene();
        }

        /// <summary>Ends the run: the report goes to the game-over screen, then everything of the run is gone.</summary>
        public RunReport EndRun()
        {
            var report = RunReport.Generate(this);
            var gameOver = new GameObject("GameOverController").AddComponent<GameOverController>();
            DontDestroyOnLoad(gameOver.gameObject);
            gameOver.SetRunReport(report);
            Destroy(gameObject);
            foreach (var leftover in FindObjectsOfType<CharacterMaster>().Cast<Component>()
                .Concat(FindObjectsOfType<NetworkUser>()).Concat(FindObjectsOfType<DevotionInventoryController>()))
                Destroy(leftover.gameObject);
            Engine.FlushDestroyed();
            Engine.UnloadScene();
            return report;
        }
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance;
        private readonly HashSet<ArtifactDef> enabledArtifacts = new();
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal, onArtifactDisabledGlobal;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            foreach (var artifact in enabledArtifacts.ToArray()) SetArtifactEnabledServer(artifact, false);
            if (instance == this) instance = null;
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);

        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled ? !enabledArtifacts.Add(artifactDef) : !enabledArtifacts.Remove(artifactDef)) return;
            (newEnabled ? onArtifactEnabledGlobal : onArtifactDisabledGlobal)?.Invoke(this, artifactDef);
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance;
        public SceneDef sceneDef;
        public static event Action<Stage> onServerStageComplete;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
        internal void Complete() => onServerStageComplete?.Invoke(this);
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupDefeatedServer;

        /// <summary>The teleporter's boss group falls.</summary>
        public static void DefeatTeleporterBoss()
        {
            var group = new GameObject("TeleporterBossGroup").AddComponent<BossGroup>();
            onBossGroupDefeatedServer?.Invoke(group);
            Destroy(group.gameObject);
        }
    }

    public class RunReport
    {
        public class PlayerInfo
        {
            public string name;
            public BodyIndex bodyIndex;
            public ItemIndex[] itemAcquisitionOrder;
            public int[] itemStacks;
            public uint money;
            public int stagesCleared;
        }

        public Guid runGuid;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();
        public int playerInfoCount => playerInfos.Length;
        public PlayerInfo GetPlayerInfoSafe(int playerIndex) => (uint)playerIndex < (uint)playerInfos.Length ? playerInfos[playerIndex] : null;

        public static RunReport Generate(Run run) => new()
        {
            runGuid = run.GetUniqueId(),
            playerInfos = PlayerCharacterMasterController.instances.Select(player => new PlayerInfo
            {
                name = player.networkUser.userName,
                bodyIndex = player.master.bodyPrefab.GetComponent<CharacterBody>().bodyIndex,
                itemAcquisitionOrder = player.master.inventory.itemAcquisitionOrder.ToArray(),
                itemStacks = ItemCatalog.allItems.Select(player.master.inventory.GetItemCountPermanent).ToArray(),
                money = player.master.money,
                stagesCleared = run.stageClearCount
            }).ToArray()
        };
    }

    public class GameOverController : NetworkBehaviour
    {
        /// <summary>
        /// The report is dropped here: this body is empty, while the game's controller keeps the
        /// report it is given and shows the game-over screen from it.
        /// </summary>
        public void SetRunReport(RunReport newRunReport) { }
    }

    /// <summary>A language's strings, loaded on demand; a token missing in one falls back to English, then to itself.</summary>
    public class Language
    {
        private static readonly Dictionary<string, Language> Languages = new(StringComparer.OrdinalIgnoreCase);
        public readonly string name;
        private readonly Dictionary<string, string> source;
        private Dictionary<string, string> strings;
        public static Language currentLanguage { get; private set; }
        public static string currentLanguageName => currentLanguage?.name ?? "";
        public static event Action onCurrentLanguageChanged;

        private Language(string name, Dictionary<string, string> source) { this.name = name; this.source = source; }
        internal static void Add(string name, Dictionary<string, string> source) => Languages[name] = new Language(name, source);
        private static Language English => FindLanguageByName("en");

        public static Language FindLanguageByName(string language) => Languages.TryGetValue(language ?? "", out var found) ? found : null;
        public void LoadStrings() => strings = new Dictionary<string, string>(source);
        public void UnloadStrings() => strings = null;

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (strings != null && strings.TryGetValue(token, out var value)) return value;
            return this != English && English?.strings != null && English.strings.TryGetValue(token, out var english) ? english : token;
        }

        public static string GetString(string token) => currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;
        public static string GetString(string token, string language) => FindLanguageByName(language)?.GetLocalizedStringByToken(token) ?? token;
        public static bool TokenIsRegistered(string token) => token != null && (currentLanguage?.strings?.ContainsKey(token) == true || English?.strings?.ContainsKey(token) == true);

        /// <summary>Switches the game's language; English stays loaded as the fallback.</summary>
        public static bool SetCurrentLanguage(string language)
        {
            var next = FindLanguageByName(language);
            if (next == null) return false;
            English.strings ??= new Dictionary<string, string>(English.source);
            if (currentLanguage != null && currentLanguage != English && currentLanguage != next) currentLanguage.UnloadStrings();
            if (next.strings == null) next.LoadStrings();
            currentLanguage = next;
            onCurrentLanguageChanged?.Invoke();
            return true;
        }
    }

    public static class NetworkModCompatibilityHelper
    {
        /// <summary>Mods whose id and version peers must share, as "id;version".</summary>
        public static IEnumerable<string> networkModList = Enumerable.Empty<string>();
    }
}

namespace RoR2.Networking
{
    public static class NetworkExtensions
    {
        public static void WriteBodyIndex(this NetworkWriter writer, BodyIndex bodyIndex) => writer.WritePackedUInt32((uint)(bodyIndex + 1));
        public static BodyIndex ReadBodyIndex(this NetworkReader reader) => (BodyIndex)(reader.ReadPackedUInt32() - 1);
        public static void WriteGuid(this NetworkWriter writer, ref Guid guid) { foreach (var b in guid.ToByteArray()) writer.Write(b); }
        public static Guid ReadGuid(this NetworkReader reader) => new(Enumerable.Range(0, 16).Select(_ => reader.ReadByte()).ToArray());
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new();
    }

    public class ProgressArgs
    {
        /// <summary>
        /// The value is ignored in this stub; the game's version passes it on to whatever follows
        /// the loading progress.
        /// </summary>
        public void ReportProgress(float value) { }
    }

    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output; }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        private static readonly List<ContentPack> packs = new();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;

        /// <summary>Collects the mods' providers and runs their three steps, each step in parallel for all.</summary>
        internal static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var outputs = providers.Select(provider => new GetContentPackAsyncArgs { output = new ContentPack { identifier = provider.identifier } }).ToArray();
            var load = new ParallelCoroutine();
            foreach (var provider in providers) load.Add(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            Engine.RunToEnd(load);
            var generate = new ParallelCoroutine();
            for (int i = 0; i < providers.Count; i++) generate.Add(providers[i].GenerateContentPackAsync(outputs[i]));
            Engine.RunToEnd(generate);
            var finish = new ParallelCoroutine();
            foreach (var provider in providers) finish.Add(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            Engine.RunToEnd(finish);
            packs.AddRange(outputs.Select(output => output.output));
        }
    }
}

namespace HG.Coroutines
{
    /// <summary>Runs several coroutines as one; the host's loads finish at once, so each runs to its end in turn.</summary>
    public class ParallelCoroutine : IEnumerator
    {
        private readonly List<IEnumerator> coroutines = new();
        public void Add(IEnumerator coroutine) => coroutines.Add(coroutine);
        public object Current => null;
        public void Reset() { }

        public bool MoveNext()
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                Engine.RunToEnd(coroutine);
                coroutines.Remove(coroutine);
            }
            return coroutines.Count > 0;
        }
    }
}
