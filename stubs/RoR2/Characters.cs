// Stand-in for RoR2's characters: bodies, masters, health and damage, teams, summoning and body parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask allButNeutral = new() { a = 0b11110 };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0) a &= (byte)~(1 << (int)teamIndex); }
        /// <summary>Every team but the given one and the neutral team.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = allButNeutral;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex;
    }

    /// <summary>Team levels grow with experience: each level needs 55 % more than the one before.</summary>
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;
        private readonly ulong[] experience = new ulong[(int)TeamIndex.Count];

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        private static ulong LevelToExperience(int level) => (ulong)(20 * (Math.Pow(1.55, level - 1) - 1) / 0.55);
        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            uint level = 1;
            while (LevelToExperience((int)level + 1) <= GetTeamExperience(teamIndex)) level++;
            return level;
        }
        public ulong GetTeamExperience(TeamIndex teamIndex) => teamIndex >= 0 ? experience[(int)teamIndex] : 0;
        public ulong GetTeamCurrentLevelExperience(TeamIndex teamIndex) => LevelToExperience((int)GetTeamLevel(teamIndex));
        public ulong GetTeamNextLevelExperience(TeamIndex teamIndex) => LevelToExperience((int)GetTeamLevel(teamIndex) + 1);
        public void GiveTeamExperience(TeamIndex teamIndex, ulong amount) { if (teamIndex >= 0) experience[(int)teamIndex] += amount; }
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, VoidDeath = 4, BypassOneShotProtection = 8 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new() { damageType = damageType };
        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType damageType) => new() { damageType = combo.damageType | damageType };
        public static DamageType operator &(DamageTypeCombo combo, DamageType damageType) => combo.damageType & damageType;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker, inflictor;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly CharacterMaster attackerMaster, victimMaster;
        public readonly TeamIndex attackerTeamIndex, victimTeamIndex;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public readonly bool victimIsElite, victimIsBoss, victimIsChampion;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            victimBody = victim.body;
            victimMaster = victimBody.master;
            victimTeamIndex = victimBody.teamComponent.teamIndex;
            victimIsElite = victimBody.isElite;
            victimIsBoss = victimMaster && victimMaster.isBoss;
            victimIsChampion = victimBody.isChampion;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void DamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void CharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
    }

    public class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health;
        public float Networkhealth { get => health; set => health = value; }
        public float fullHealth => body ? body.maxHealth : 1f;
        /// <summary>
        /// Only health in this stub, unlike RoR2, where combined health also counts shield and
        /// barrier. Suicide and void death therefore remove exactly the current health.
        /// </summary>
        public float combinedHealth => health;
        public bool alive => health > 0f;
        public float healthFraction => fullHealth > 0f ? health / fullHealth : 0f;

        private void Awake() => body = GetComponent<CharacterBody>();

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive) return;
            TakeDamageProcess(damageInfo);
        }

        /// <summary>Void death kills outright; a non-lethal hit leaves at least 1 health.</summary>
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !alive) return;
            float before = combinedHealth;
            // Armor, shields, barrier and one-shot protection are not modelled in this stub,
            // unlike RoR2. The BypassArmor and BypassOneShotProtection flags change nothing here,
            // and a 50 damage hit on 80 health always leaves 30.
            float amount = (damageInfo.damageType & DamageType.VoidDeath) != 0 ? before : Math.Max(0f, damageInfo.damage);
            if ((damageInfo.damageType & DamageType.NonLethal) != 0) amount = Math.Min(amount, Math.Max(0f, health - 1f));
            health -= amount;
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.DamageDealt(report);
            if (!alive) body.Die(report);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!NetworkServer.active || !alive) return;
            TakeDamageProcess(new DamageInfo
            {
                damage = combinedHealth, attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType | DamageType.BypassArmor
            });
        }
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 2, Void = 4 }

        /// <summary>A component that an item keeps on the body while the body holds it.</summary>
        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
        }

        private static readonly List<CharacterBody> instancesList = new();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public BodyFlags bodyFlags;
        public bool isFlying, isChampion;
        public float baseMaxHealth = 100f;
        public Texture portraitIcon;
        public int goldReward = 15;
        /// <summary>The states the body's state machine enters when it dies and when it uses its special, if any.</summary>
        public string deathStateTypeName, specialStateTypeName;
        public float maxHealth { get; private set; }
        public CharacterMaster master { get; private set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public HurtBox mainHurtBox => GetComponentInChildren<HurtBox>(true);
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isElite => buffs.Where((count, index) => count > 0 && BuffCatalog.GetBuffDef((BuffIndex)index).isElite).Any();
        /// <summary>
        /// Both positions are the transform position in this stub, unlike RoR2, where the core
        /// position is the body's centre and the foot position is at the bottom of its collider, so
        /// effects and revivals placed by either land in the same spot here.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;
        private int[] buffs = new int[BuffCatalog.buffCount];
        private BuffIndex equipmentBuff = BuffIndex.None;
        private readonly Dictionary<string, GameObject> attachments = new();

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            modelLocator = GetComponent<ModelLocator>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
        }

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
        private void Start() { if (master) master.OnBodyStart(this); }
        private void OnDestroy() { if (master) master.OnBodyDestroyed(this); }

        internal void Attach(CharacterMaster owner)
        {
            master = owner;
            teamComponent.teamIndex = owner.teamIndex;
            OnInventoryChanged();
            healthComponent.health = maxHealth;
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        /// <summary>Enters the body's special skill state; false for a body without one.</summary>
        public bool UseSpecial()
        {
            if (string.IsNullOrEmpty(specialStateTypeName) || !healthComponent.alive) return false;
            GetComponent<EntityStateMachine>().SetNextState((EntityState)Activator.CreateInstance(Type.GetType(specialStateTypeName)));
            return true;
        }
        public int GetBuffCount(BuffIndex buffIndex) => (uint)buffIndex < (uint)buffs.Length ? buffs[(int)buffIndex] : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        /// <summary>
        /// Buffs change on any peer in this stub, unlike RoR2, where AddBuff and RemoveBuff only
        /// act on the server and log a warning when called on a client.
        /// </summary>
        public void AddBuff(BuffIndex buffIndex) { if ((uint)buffIndex < (uint)buffs.Length) { buffs[(int)buffIndex]++; UpdateAttachments(); } }
        public void RemoveBuff(BuffIndex buffIndex) { if (HasBuff(buffIndex)) { buffs[(int)buffIndex]--; UpdateAttachments(); } }
        public IEnumerable<BuffIndex> ActiveBuffs => Enumerable.Range(0, buffs.Length).Where(i => buffs[i] > 0).Select(i => (BuffIndex)i);

        /// <summary>Health grows by a tenth per BoostHp stack.</summary>
        public void RecalculateStats()
        {
            float oldMax = maxHealth;
            // Only BoostHp stacks change max health in this stub, unlike RoR2, where max health
            // also grows with the body's level and other items. For example, a base of 100 with 3
            // stacks gives 100 × 1.3 = 130 at any level.
            maxHealth = baseMaxHealth * (1f + 0.1f * Count(RoR2Content.Items.BoostHp));
            if (!healthComponent) return;
            if (maxHealth > oldMax && healthComponent.alive) healthComponent.health += maxHealth - oldMax;
            healthComponent.health = Math.Min(healthComponent.health, maxHealth);
        }

        private int Count(ItemDef item) => inventory && item ? inventory.GetItemCountEffective(item.itemIndex) : 0;

        internal void OnInventoryChanged()
        {
            if (!inventory) return;
            RecalculateStats();
            var equipmentDef = EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex);
            var buff = equipmentDef && equipmentDef.passiveBuffDef ? equipmentDef.passiveBuffDef.buffIndex : BuffIndex.None;
            if (buff != equipmentBuff)
            {
                if (equipmentBuff != BuffIndex.None) RemoveBuff(equipmentBuff);
                equipmentBuff = buff;
                if (buff != BuffIndex.None) AddBuff(buff);
            }
            var sun = GetComponent<LunarSunBehavior>();
            int suns = Count(DLC1Content.Items.LunarSun);
            if (suns > 0 && !sun) sun = gameObject.AddComponent<LunarSunBehavior>();
            if (sun) { sun.body = this; if (suns == 0) Destroy(sun); }
            UpdateAttachments();
        }

        private void UpdateAttachments()
        {
            Attachment("IcicleAura", Count(RoR2Content.Items.Icicle) > 0);
            Attachment("AffixHauntedWard", HasBuff(BuffCatalog.FindBuffIndex("AffixHaunted")));
            Attachment("AffixEarthBodyAttachment", HasBuff(BuffCatalog.FindBuffIndex("AffixEarth")));
            Attachment("FireAura", HasBuff(BuffCatalog.FindBuffIndex("AffixRed")));
        }

        /// <summary>Keeps one instance of a body attachment prefab while the condition holds.</summary>
        private void Attachment(string prefabName, bool wanted)
        {
            attachments.TryGetValue(prefabName, out var current);
            if (wanted == (bool)current || !gameObject.InScene || destroyed) return;
            if (!wanted) { Destroy(current); attachments.Remove(prefabName); return; }
            var instance = Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/" + prefabName), transform.position, Quaternion.identity);
            attachments[prefabName] = instance;
            if (instance.TryGetComponent(out NetworkedBodyAttachment attachment)) attachment.AttachToGameObjectAndSpawn(gameObject);
            if (instance.TryGetComponent(out FireAuraController aura)) { aura.owner = gameObject; instance.transform.SetParent(transform, true); NetworkServer.Spawn(instance); }
        }

        internal void Die(DamageReport report)
        {
            GlobalEventManager.CharacterDeath(report);
            if (!string.IsNullOrEmpty(deathStateTypeName) && GetComponent<EntityStateMachine>() is EntityStateMachine machine)
                machine.SetNextState((EntityState)Activator.CreateInstance(Type.GetType(deathStateTypeName)));
            if (teamComponent.teamIndex != TeamIndex.Player && report.attackerTeamIndex == TeamIndex.Player)
            {
                EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/CoinEmitter"), new EffectData { origin = corePosition }, true);
                Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BonusMoneyPack"), corePosition, Quaternion.identity);
                foreach (var player in PlayerCharacterMasterController.instances) player.master.money += (uint)goldReward;
            }
            if (master) master.OnBodyDeath(this);
            Destroy(gameObject);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        /// <summary>Brings a dead body back after a short delay, with the extra life it took.</summary>
        private class ExtraLifeServerBehavior : MonoBehaviour
        {
            public Inventory.ItemTransformation.TakeResult pendingTransformation;
            public float completionTime;
            public Vector3 position;
            public bool completed;

            private void FixedUpdate()
            {
                if (completed || Time.time < completionTime) return;
                completed = true;
                var master = GetComponent<CharacterMaster>();
                master.Respawn(position, Quaternion.identity);
                pendingTransformation.FinishTransformation();
                Destroy(this);
            }
        }

        public GameObject bodyPrefab;
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.Neutral;
        public bool destroyOnBodyDeath = true;
        public bool isBoss;
        public uint money;
        public Inventory inventory { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        private CharacterBody body;
        private float? keptHealthFraction;

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                if (body) body.teamComponent.teamIndex = value;
                // The player team's masters stay from stage to stage.
                if (value == TeamIndex.Player) DontDestroyOnLoad(gameObject);
            }
        }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            inventory.onInventoryChanged += OnInventoryChanged;
        }

        /// <summary>
        /// These do nothing in this stub, unlike RoR2, where enabling and disabling a master adds
        /// it to and removes it from the list of all masters.
        /// </summary>
        private void OnEnable() { }
        private void OnDisable() { }
        private void OnDestroy() { if (body) Destroy(body.gameObject); }

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var instance = Instantiate(bodyPrefab, position, rotation);
            body = instance.GetComponent<CharacterBody>();
            body.Attach(this);
            NetworkServer.Spawn(instance);
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            DestroyBody();
            return SpawnBody(footPosition, rotation);
        }

        public void DestroyBody() { if (body) Destroy(body.gameObject); }

        public void SetBaseBodyHandlingConfig(object configSource, GameObject newBodyPrefab, bool replaceCurrent) => bodyPrefab = newBodyPrefab;
        public void PushBodyHandlingConfig(object configSource, GameObject newBodyPrefab, bool replaceCurrent) => bodyPrefab = newBodyPrefab;

        /// <summary>Replaces the body with another one where it stands; the master stays. The new body starts at the old one's health fraction if asked.</summary>
        public void TransformBody(string bodyName, bool keepHealthFraction)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            var old = body;
            bodyPrefab = prefab;
            var position = old ? old.transform.position : transform.position;
            keptHealthFraction = keepHealthFraction && old ? old.healthComponent.healthFraction : null;
            if (old) Destroy(old.gameObject);
            SpawnBody(position, Quaternion.identity);
        }

        public void OnBodyStart(CharacterBody body)
        {
            body.RecalculateStats();
            if (keptHealthFraction is float fraction) body.healthComponent.health = fraction * body.healthComponent.fullHealth;
            keptHealthFraction = null;
        }

        public void OnBodyDestroyed(CharacterBody characterBody)
        {
            if (characterBody == body) body = null;
        }

        public bool IsExtraLifePendingServer() => TryGetComponent(out ExtraLifeServerBehavior revival) && revival && !revival.completed;

        /// <summary>
        /// An extra life is taken and brings the body back later; a devoted lemurian learns of the
        /// death; a master without a revival pending is then destroyed unless it belongs to a player.
        /// </summary>
        internal void OnBodyDeath(CharacterBody deadBody)
        {
            if (!NetworkServer.active) return;
            var extraLife = new Inventory.ItemTransformation
            {
                originalItemIndex = RoR2Content.Items.ExtraLife.itemIndex, newItemIndex = RoR2Content.Items.ExtraLifeConsumed.itemIndex, maxToTransform = 1
            };
            if (inventory.GetItemCountPermanent(extraLife.originalItemIndex) > 0 && extraLife.TryTake(inventory, out var taken))
            {
                var revival = gameObject.AddComponent<ExtraLifeServerBehavior>();
                revival.pendingTransformation = taken;
                revival.completionTime = Time.time + 2f;
                revival.position = deadBody.footPosition;
            }
            if (TryGetComponent(out DevotedLemurianController devoted)) devoted.OnDevotedBodyDead();
            if (!IsExtraLifePendingServer() && destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject);
        }

        /// <summary>A master holding all four heresy items turns its body into the heretic.</summary>
        private void OnInventoryChanged()
        {
            var current = GetBody();
            if (current) current.OnInventoryChanged();
            if (!NetworkServer.active || !current || !Heretical()) return;
            BodyIndex heretic = BodyCatalog.SpecialCases.HereticBody();
            if (current.bodyIndex != heretic) TransformBody(BodyCatalog.GetBodyName(heretic), true);
        }

        private bool Heretical() =>
            inventory.GetItemCountEffective(RoR2Content.Items.LunarPrimaryReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarSecondaryReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarUtilityReplacement.itemIndex) > 0
            && inventory.GetItemCountEffective(RoR2Content.Items.LunarSpecialReplacement.itemIndex) > 0;
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public NetworkUserId id;
        public string userName;
        public CharacterMaster master;
        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }

    /// <summary>Spawns a master from a prefab on the summoner's team, owned by the summoner's master.</summary>
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// Neither flag is read in this stub, so every summon spawns. In RoR2 a summon is refused
        /// when the team is at its member limit, unless ignoreTeamMemberLimit is set.
        /// </summary>
        public bool ignoreTeamMemberLimit, useAmbientLevel;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var team = teamIndexOverride ?? (summoner ? summoner.teamComponent.teamIndex : TeamIndex.Neutral);
            var instance = Object.Instantiate(masterPrefab, position, rotation);
            var master = instance.GetComponent<CharacterMaster>();
            master.teamIndex = team;
            if (summoner && summoner.master) master.minionOwnership.SetOwner(summoner.master);
            NetworkServer.Spawn(instance);
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static class SpecialCases
        {
            public static BodyIndex HereticBody() => RoR2Content.BodyPrefabs.HereticBody.bodyIndex;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;
        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);
        public static BodyIndex FindBodyIndex(string bodyName) => FindBodyPrefab(bodyName)?.GetComponent<CharacterBody>().bodyIndex ?? BodyIndex.None;
    }

    public static class MasterCatalog
    {
        internal static GameObject[] masterPrefabs = Array.Empty<GameObject>();
        public static IEnumerable<CharacterMaster> allMasters => masterPrefabs.Select(prefab => prefab.GetComponent<CharacterMaster>());
        public static IEnumerable<CharacterMaster> allAiMasters => allMasters.Where(master => master.GetComponent<CharacterAI.BaseAI>());
        public static GameObject FindMasterPrefab(string name) => masterPrefabs.FirstOrDefault(prefab => prefab.name == name);
    }

    public class CharacterMotor : MonoBehaviour
    {
        public bool IsColliderValidForCollisions(Collider coll) => coll && coll.enabled && !coll.isTrigger && coll.gameObject != gameObject;

        /// <summary>Moves into another body: true when one of its colliders stops this body.</summary>
        public bool MoveInto(CharacterBody other)
        {
            var own = GetComponent<Collider>();
            return other.GetComponentsInChildren<Collider>().Any(coll =>
                !Physics.GetIgnoreLayerCollision(gameObject.layer, coll.gameObject.layer)
                && !Physics.GetIgnoreCollision(own, coll) && IsColliderValidForCollisions(coll));
        }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
        public static GameObject GetEntity(GameObject gameObject) =>
            gameObject && gameObject.GetComponent<EntityLocator>() is EntityLocator locator && locator ? locator.entity : null;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class InputBankTest : MonoBehaviour
    {
        /// <summary>
        /// Always the body's own position in this stub, unlike RoR2, where the aim origin is set by
        /// whatever controls the body.
        /// </summary>
        public Vector3 aimOrigin => transform.position;
    }
}
