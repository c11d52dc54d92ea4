// Stand-in for RoR2's Artifact of Devotion: eggs, devoted lemurians, their inventory controllers, and AI.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    /// <summary>
    /// Holds the items offered by one summoner; every devoted lemurian of that summoner copies this
    /// inventory, and a defeated teleporter boss evolves them.
    /// </summary>
    public class DevotionInventoryController : NetworkBehaviour
    {
        private static readonly List<DevotionInventoryController> InstanceList = new();
        public static NetworkSoundEventDef activationSoundEventDef;
        private Inventory _devotionMinionInventory;
        public CharacterMaster SummonerMaster { get; set; }

        private void Awake()
        {
            _devotionMinionInventory = GetComponent<Inventory>();
            DontDestroyOnLoad(gameObject);
        }
        private void OnEnable() => InstanceList.Add(this);
        private void OnDisable() => InstanceList.Remove(this);

        /// <summary>The summoner's controller; one is made on the summoner's team when it has none.</summary>
        public static DevotionInventoryController GetOrCreateDevotionInventoryController(Interactor summoner) =>
            ForSummoner(summoner.GetComponent<CharacterBody>().master);

        internal static DevotionInventoryController ForSummoner(CharacterMaster master)
        {
            var controller = InstanceList.FirstOrDefault(c => c && c.SummonerMaster == master);
            if (controller) return controller;
            var instance = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/DevotionMinionInventory"));
            controller = instance.GetComponent<DevotionInventoryController>();
            controller.SummonerMaster = master;
            instance.GetComponent<TeamFilter>().teamIndex = master.teamIndex;
            NetworkServer.Spawn(instance);
            return controller;
        }

        public void GiveItem(ItemIndex itemIndex, int count = 1) => _devotionMinionInventory.GiveItemPermanent(itemIndex, count);
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => _devotionMinionInventory.RemoveItemPermanent(itemIndex, count);

        private IEnumerable<DevotedLemurianController> Minions => Object.FindObjectsOfType<DevotedLemurianController>()
            .Where(minion => minion.controller == this);

        /// <summary>Evolves the living minions when asked, then copies the inventory to each with its bonus.</summary>
        public void UpdateAllMinions(bool shouldEvolve = false)
        {
            foreach (var minion in Minions.ToArray())
            {
                var body = minion.LemurianBody;
                if (shouldEvolve && body && body.healthComponent.alive)
                {
                    minion.DevotedEvolutionLevel++;
                    EvolveDevotedLumerian(minion);
                }
                var inventory = minion.GetComponent<CharacterMaster>().inventory;
                int bonus = minion.DevotedEvolutionLevel == 0 || minion.DevotedEvolutionLevel == 2 ? 10 : 20;
                foreach (var index in ItemCatalog.allItems)
                {
                    int wanted = (Inventory.defaultItemCopyFilterDelegate(index) ? _devotionMinionInventory.GetItemCountPermanent(index) : 0)
                        + (index == RoR2Content.Items.BoostHp.itemIndex || index == RoR2Content.Items.BoostDamage.itemIndex ? bonus : 0);
                    int delta = wanted - inventory.GetItemCountPermanent(index);
                    if (delta > 0) inventory.GiveItemPermanent(index, delta);
                    else if (delta < 0) inventory.RemoveItemPermanent(index, -delta);
                }
            }
        }

        /// <summary>Level 1 gives a low aspect, level 2 grows a lemurian into an elder, later levels a medium aspect.</summary>
        public void EvolveDevotedLumerian(DevotedLemurianController devotedLemurianController)
        {
            var master = devotedLemurianController.GetComponent<CharacterMaster>();
            var body = master.GetBody();
            if (!body) return;
            switch (devotedLemurianController.DevotedEvolutionLevel)
            {
                case 1: GenerateEliteBuff(body, devotedLemurianController, true); break;
                case 2:
                    master.inventory.SetEquipmentIndex(EquipmentIndex.None, master.inventory.activeEquipmentLocation);
                    if (master.bodyPrefab && master.bodyPrefab.name == "DevotedLemurianBody") master.TransformBody("DevotedLemurianBruiserBody", true);
                    break;
                default: GenerateEliteBuff(body, devotedLemurianController, false); break;
            }
        }

        /// <summary>Equips a random available aspect: a low one, or at higher levels a low or medium one.</summary>
        public static void GenerateEliteBuff(CharacterBody body, DevotedLemurianController devotedCntroller, bool isLowLevel)
        {
            var elites = EliteCatalog.eliteDefs.Where(elite => (isLowLevel ? elite.devotionLevel == EliteDef.DevotionEvolutionLevel.Low
                : elite.devotionLevel is EliteDef.DevotionEvolutionLevel.Low or EliteDef.DevotionEvolutionLevel.Medium) && elite.IsAvailable() && elite.eliteEquipmentDef).ToArray();
            if (elites.Length == 0) return;
            var chosen = elites[Random.Range(0, elites.Length)];
            body.inventory.SetEquipmentIndex(chosen.eliteEquipmentDef.equipmentIndex, body.inventory.activeEquipmentLocation);
        }

        public static void ActivateAllDevotedEvolution()
        {
            foreach (var controller in InstanceList.ToArray())
                if (controller) controller.UpdateAllMinions(true);
        }

        /// <summary>Drops a scrap of the item's tier where the body died; tiers without scrap drop nothing.</summary>
        public void DropScrapOnDeath(ItemIndex itemIndex, CharacterBody body)
        {
            var scrap = ItemCatalog.GetItemDef(itemIndex)?.tier switch
            {
                ItemTier.Tier1 => RoR2Content.Items.ScrapWhite,
                ItemTier.Tier2 => RoR2Content.Items.ScrapGreen,
                ItemTier.Tier3 => RoR2Content.Items.ScrapRed,
                ItemTier.Boss => RoR2Content.Items.ScrapYellow,
                _ => null
            };
            if (scrap) PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(scrap.itemIndex)), body.corePosition, Vector3.up * 12f, false);
        }

        private static void OnDevotionArtifactEnabled(RunArtifactManager runArtifactManager, ArtifactDef artifactDef)
        {
            if (artifactDef == CU8Content.Artifacts.Devotion) BossGroup.onBossGroupDefeatedServer += OnBossGroupDefeatedServer;
        }

        private static void OnDevotionArtifactDisabled(RunArtifactManager runArtifactManager, ArtifactDef artifactDef)
        {
            if (artifactDef == CU8Content.Artifacts.Devotion) BossGroup.onBossGroupDefeatedServer -= OnBossGroupDefeatedServer;
        }

        private static void OnBossGroupDefeatedServer(BossGroup bossGroup) => ActivateAllDevotedEvolution();

        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnDevotionArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnDevotionArtifactDisabled;
        }
    }

    /// <summary>A lemurian hatched from an egg: it carries the offered item and an evolution level.</summary>
    public class DevotedLemurianController : MonoBehaviour
    {
        public int DevotedEvolutionLevel;
        public ItemIndex DevotionItem = ItemIndex.None;
        private DevotionInventoryController _devotionInventoryController;
        internal DevotionInventoryController controller { get => _devotionInventoryController; set => _devotionInventoryController = value; }
        public CharacterBody LemurianBody => GetComponent<CharacterMaster>().GetBody();

        public void InitializeDevotedLemurian(ItemIndex itemIndex, DevotionInventoryController devotionInventoryController)
        {
            DevotionItem = itemIndex;
            _devotionInventoryController = devotionInventoryController;
        }

        /// <summary>Keeps the lemurian near its summoner: one farther than 100 m is brought beside it.</summary>
        private void Start()
        {
            var owner = GetComponent<CharacterMaster>().minionOwnership.ownerMaster;
            var ownerBody = owner ? owner.GetBody() : null;
            if (ownerBody && LemurianBody && (ownerBody.corePosition - LemurianBody.corePosition).sqrMagnitude > 100f * 100f)
                LemurianBody.transform.position = ownerBody.corePosition + Vector3.forward * 3f;
        }

        /// <summary>Without a revival pending, the lemurian's item is lost and leaves scrap behind.</summary>
        public void OnDevotedBodyDead()
        {
            if (GetComponent<CharacterMaster>().IsExtraLifePendingServer() || !_devotionInventoryController) return;
            if (LemurianBody) _devotionInventoryController.DropScrapOnDeath(DevotionItem, LemurianBody);
            _devotionInventoryController.RemoveItem(DevotionItem);
            _devotionInventoryController.UpdateAllMinions(false);
        }
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public TargetType moveTargetType;
        public AISkillDriver nextHighPriorityOverride;
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
        }

        public readonly Target leader = new();
        public AISkillDriver[] skillDrivers = System.Array.Empty<AISkillDriver>();
        public Navigation.MapNodeGroup.GraphType desiredSpawnNodeGraphType;
        public float aimVectorDampTime, aimVectorMaxSpeed;

        private void Awake() => skillDrivers = GetComponents<AISkillDriver>();
        public void ReplaceSkillDrivers(AISkillDriver[] newSkillDrivers) => skillDrivers = newSkillDrivers;
    }

    /// <summary>
    /// An egg that takes an offered item from the one who opened its picker and, on the next frame,
    /// hatches a devoted lemurian carrying that item.
    /// </summary>
    public class LemurianEggController : NetworkBehaviour
    {
        public GameObject masterPrefab;
        private Interactor interactor;
        private PickupIndex pendingHatch = PickupIndex.none;
        private PickupPickerController picker;

        private void Awake()
        {
            picker = GetComponent<PickupPickerController>();
            picker.onPickupSelected += OfferItem;
            picker.onServerInteractionBegin += AssignPotentialInteractor;
        }

        private void FixedUpdate()
        {
            if (pendingHatch == PickupIndex.none) return;
            var pickup = pendingHatch;
            pendingHatch = PickupIndex.none;
            SummonLemurian(pickup);
        }

        public void AssignPotentialInteractor(Interactor potentialInteractor) => interactor = potentialInteractor;

        public void OfferItem(int intPickupIndex)
        {
            var pickup = new PickupIndex(intPickupIndex);
            var def = PickupCatalog.GetPickupDef(pickup);
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            if (def == null || !body || body.inventory.GetItemCountPermanent(def.itemIndex) <= 0) return;
            body.inventory.RemoveItemPermanent(def.itemIndex, 1);
            SetInteractabilityServer(false);
            pendingHatch = pickup;
        }

        public void SummonLemurian(PickupIndex pickupIndex)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            var summon = new MasterSummon
            {
                masterPrefab = masterPrefab, position = transform.position, rotation = transform.rotation,
                summonerBodyObject = interactor ? interactor.gameObject : null, ignoreTeamMemberLimit = true, useAmbientLevel = true
            };
            CharacterMaster master = summon.Perform();
            if (master && def != null)
            {
                var controller = DevotionInventoryController.GetOrCreateDevotionInventoryController(interactor);
                master.GetComponent<DevotedLemurianController>().InitializeDevotedLemurian(def.itemIndex, controller);
                controller.GiveItem(def.itemIndex);
                controller.UpdateAllMinions(false);
            }
            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/LemurianEggHatching"), new EffectData { origin = transform.position }, true);
            Object.Destroy(gameObject);
        }

        public void SetInteractabilityServer(bool interactable) => picker.SetAvailable(interactable);

        private void OnDestroy() { }
    }
}
