// Stand-in for RoR2's game content: the items, equipment, buffs, elites, bodies, masters, scenes, spawn cards, prefabs and language strings.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RoR2
{
    /// <summary>
    /// Creates the game's content at start-up from the tables in GameContent and exposes a few of
    /// the results through the static holders RoR2Content, DLC1Content and CU8Content. Build must
    /// run once, in a fixed order. Expansions and item tier defs come first. Items are built next,
    /// and their holder fields are filled by looking up each field's name in the finished
    /// ItemCatalog. Elites follow, and only then PickupCatalog.Build. Masters must exist before the
    /// egg and drone prefabs look them up by name. The egg prefab must be in Addressables before
    /// the user interface wires its picker panel. Every name string goes through Text into the
    /// shared En and Ru dictionaries, which Build hands to Language at the end.
    /// </summary>
    public static class RoR2Content
    {
        public static class Items
        {
            /// <summary>
            /// The game's RoR2Content.Items declares a field for nearly every base-game item
            /// (Syringe, Hoof and many more), while this stub has only these thirteen. BuildItems
            /// fills each field by its name, so a field here needs a matching row in the Items
            /// table.
            /// </summary>
            public static ItemDef BoostHp, BoostDamage, ExtraLife, ExtraLifeConsumed, Icicle, ScrapWhite, ScrapGreen, ScrapRed, ScrapYellow,
                LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement;
        }

        public static class BodyPrefabs
        {
            /// <summary>
            /// In the game, RoR2Content.BodyPrefabs holds many survivor and monster bodies, while
            /// this stub holds only HereticBody, set after BodyCatalog is filled.
            /// </summary>
            public static CharacterBody HereticBody;
        }
    }

    public static class DLC1Content
    {
        /// <summary>
        /// DLC1Content.Items in the game lists every item of that expansion, while this stub
        /// declares only LunarSun.
        /// </summary>
        public static class Items { public static ItemDef LunarSun; }
    }

    public static class CU8Content
    {
        public static class Items { public static ItemDef LemurianHarness; }
        public static class Artifacts { public static ArtifactDef Devotion; }
    }

    /// <summary>Builds the game's content once at start-up and fills the catalogs with it.</summary>
    internal static class GameContent
    {
        internal static SceneDef[] StageOrder;
        internal static DirectorCardCategorySelection InteractableSelection;
        internal static DirectorCard EggCard;
        private static readonly Dictionary<string, string> En = new(), Ru = new();
        /// <summary>The "Hallowed" tier that a mod beside the game adds; the catalog numbers it after the game's own.</summary>
        private const ItemTier Hallowed = (ItemTier)11;

        // name, tier, English, Russian, tags (s scrap, i interactable-related, c cannot copy, h hidden, k kept: cannot be removed), expansion
        private static readonly (string, ItemTier, string, string, string, string)[] Items =
        {
            ("Syringe", ItemTier.Tier1, "Soldier's Syringe", "Шприц солдата", "", null),
            ("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", "Копыто козла Пола", "", null),
            ("Crowbar", ItemTier.Tier1, "Crowbar", "Лом", "", null),
            ("Mushroom", ItemTier.Tier1, "Bustling Fungus", "Суетливый гриб", "", null),
            ("Tooth", ItemTier.Tier1, "Monster Tooth", "Зуб монстра", "", null),
            ("TreasureCache", ItemTier.Tier1, "Rusted Key", "Ржавый ключ", "i", null),
            ("ScrapWhite", ItemTier.Tier1, "Item Scrap, White", "Белый лом", "s", null),
            ("Feather", ItemTier.Tier2, "Hopoo Feather", "Перо Хопу", "", null),
            ("Missile", ItemTier.Tier2, "AtG Missile Mk. 1", "Ракета AtG", "", null),
            ("Bandolier", ItemTier.Tier2, "Bandolier", "Патронташ", "", null),
            ("ArmorReductionOnHit", ItemTier.Tier2, "Shattering Justice", "Сокрушающее правосудие", "", null),
            ("AqueductAegis", ItemTier.Tier2, "Aqueduct Aegis", "Эгида акведука", "", null),
            ("ScrapGreen", ItemTier.Tier2, "Item Scrap, Green", "Зелёный лом", "s", null),
            ("ExtraLife", ItemTier.Tier3, "Dio's Best Friend", "Лучший друг Дио", "", null),
            ("Icicle", ItemTier.Tier3, "Frost Relic", "Морозная реликвия", "", null),
            ("Behemoth", ItemTier.Tier3, "Brilliant Behemoth", "Сияющий бегемот", "", null),
            ("ScrapRed", ItemTier.Tier3, "Item Scrap, Red", "Красный лом", "s", null),
            ("Knurl", ItemTier.Boss, "Titanic Knurl", "Титанический нарост", "", null),
            ("BeetleGland", ItemTier.Boss, "Queen's Gland", "Железа королевы", "", null),
            ("NovaOnLowHealth", ItemTier.Boss, "Genesis Loop", "Петля генезиса", "", null),
            ("SiphonOnLowHealth", ItemTier.Boss, "Mired Urn", "Увязшая урна", "", null),
            ("SprintWisp", ItemTier.Boss, "Little Disciple", "Маленький ученик", "", null),
            ("BleedOnHitAndExplode", ItemTier.Boss, "Shatterspleen", "Расколотая селезёнка", "", null),
            ("FireballsOnHit", ItemTier.Boss, "Molten Perforator", "Расплавленный перфоратор", "", null),
            ("LightningStrikeOnHit", ItemTier.Boss, "Charged Perforator", "Заряженный перфоратор", "", null),
            ("RoboBallBuddy", ItemTier.Boss, "Empathy Cores", "Ядра эмпатии", "", null),
            ("ParentEgg", ItemTier.Boss, "Planula", "Планула", "", null),
            ("TitanGoldDuringTP", ItemTier.Boss, "Halcyon Seed", "Семя безмятежности", "", null),
            ("Pearl", ItemTier.Boss, "Pearl", "Жемчужина", "", null),
            ("ScrapYellow", ItemTier.Boss, "Item Scrap, Yellow", "Жёлтый лом", "s", null),
            ("LunarPrimaryReplacement", ItemTier.Lunar, "Visions of Heresy", "Видения ереси", "", null),
            ("LunarSecondaryReplacement", ItemTier.Lunar, "Hooks of Heresy", "Крюки ереси", "", null),
            ("LunarUtilityReplacement", ItemTier.Lunar, "Strides of Heresy", "Поступь ереси", "", null),
            ("LunarSpecialReplacement", ItemTier.Lunar, "Essence of Heresy", "Сущность ереси", "", null),
            ("LunarSun", ItemTier.Lunar, "Egocentrism", "Эгоцентризм", "", "DLC1"),
            ("LunarDagger", ItemTier.Lunar, "Shaped Glass", "Формованное стекло", "", null),
            ("LunarBadLuck", ItemTier.Lunar, "Purity", "Чистота", "", null),
            ("HalfSpeedDoubleHealth", ItemTier.Lunar, "Stone Flux Pauldron", "Наплечник каменного потока", "", "DLC1"),
            ("HalfAttackSpeedHalfCooldowns", ItemTier.Lunar, "Light Flux Pauldron", "Наплечник светового потока", "", "DLC1"),
            ("RepeatHeal", ItemTier.Lunar, "Corpsebloom", "Мертвоцвет", "", null),
            ("CritGlassesVoid", ItemTier.VoidTier1, "Lost Seer's Lenses", "Линзы потерянного провидца", "", "DLC1"),
            ("ShatteringJustice", Hallowed, "Shattering Justice", "Сокрушающее правосудие", "", null),
            ("HolyWater", Hallowed, "Holy Water", "Святая вода", "", null),
            ("BoostHp", ItemTier.NoTier, "Boost Health", "Прибавка здоровья", "hk", null),
            ("BoostDamage", ItemTier.NoTier, "Boost Damage", "Прибавка урона", "hk", null),
            ("ExtraLifeConsumed", ItemTier.NoTier, "Dio's Best Friend (Consumed)", "Лучший друг Дио (использован)", "ck", null),
            ("LemurianHarness", ItemTier.NoTier, "Lemurian Harness", "Упряжь лемурианца", "hck", null)
        };

        // buff, equipment, devotion level, modifier token, English, Russian, expansion
        private static readonly (string, string, EliteDef.DevotionEvolutionLevel, string, string, string, string)[] Elites =
        {
            ("AffixRed", "EliteFireEquipment", EliteDef.DevotionEvolutionLevel.Low, "ELITE_MODIFIER_FIRE", "Blazing {0}", "Пылающий {0}", null),
            ("AffixBlue", "EliteLightningEquipment", EliteDef.DevotionEvolutionLevel.Low, "ELITE_MODIFIER_LIGHTNING", "Overloading {0}", "Перегружающий {0}", null),
            ("AffixWhite", "EliteIceEquipment", EliteDef.DevotionEvolutionLevel.Low, "ELITE_MODIFIER_ICE", "Glacial {0}", "Ледяной {0}", null),
            ("AffixEarth", "EliteEarthEquipment", EliteDef.DevotionEvolutionLevel.Low, "ELITE_MODIFIER_EARTH", "Mending {0}", "Лечащий {0}", "DLC1"),
            ("AffixPoison", "ElitePoisonEquipment", EliteDef.DevotionEvolutionLevel.Medium, "ELITE_MODIFIER_POISON", "Malachite {0}", "Малахитовый {0}", null),
            ("AffixHaunted", "EliteHauntedEquipment", EliteDef.DevotionEvolutionLevel.Medium, "ELITE_MODIFIER_HAUNTED", "Celestine {0}", "Небесный {0}", null)
        };

        // body, English, Russian, health, flags (f flying, c champion, m mechanical, v void), special or death state
        private static readonly (string, string, string, float, string, string)[] Bodies =
        {
            ("CommandoBody", "Commando", "Коммандос", 110, "", null),
            ("LemurianBody", "Lemurian", "Лемурианец", 80, "", null),
            ("DevotedLemurianBody", "Lemurian", "Лемурианец", 80, "", null),
            ("DevotedLemurianBruiserBody", "Elder Lemurian", "Старший лемурианец", 900, "", null),
            ("BeetleBody", "Beetle", "Жук", 80, "", null),
            ("BeetleGuardBody", "Beetle Guard", "Жук-страж", 480, "", null),
            ("BeetleGuardAllyBody", "Beetle Guard", "Жук-страж", 480, "", null),
            ("GipBody", "Gip", "Гип", 48, "v", null),
            ("GeepBody", "Geep", "Гип средний", 96, "v", "EntityStates.Gup.GeepDeath"),
            ("GupBody", "Gup", "Гуп", 192, "v", "EntityStates.Gup.GupDeath"),
            ("WispBody", "Lesser Wisp", "Малый огонёк", 35, "f", null),
            ("GreaterWispBody", "Greater Wisp", "Большой огонёк", 750, "f", null),
            ("VerminBody", "Blind Vermin", "Слепой паразит", 60, "", null),
            ("FlyingVerminBody", "Blind Pest", "Слепой вредитель", 60, "f", null),
            ("MinorConstructOnKillBody", "Alpha Construct", "Альфа-конструкт", 100, "m", null),
            ("Lynx2Body", "Lynx Warrior", "Рысь-берсерк", 140, "", null),
            ("LynxArcherBody", "Lynx Archer", "Рысь-лучник", 120, "", null),
            ("HereticBody", "Heretic", "Еретик", 440, "", null),
            ("BeetleQueen2Body", "Beetle Queen", "Королева жуков", 2100, "c", "EntityStates.BeetleQueenMonster.SummonEggs"),
            ("TitanBody", "Stone Titan", "Каменный титан", 2100, "c", null),
            ("VagrantBody", "Wandering Vagrant", "Странствующий бродяга", 2100, "fc", null),
            ("ClayBossBody", "Clay Dunestrider", "Глиняный дюноход", 2100, "c", "EntityStates.ClayBoss.Recover"),
            ("GravekeeperBody", "Grovetender", "Хранитель рощи", 2800, "c", null),
            ("ImpBossBody", "Imp Overlord", "Повелитель бесов", 2800, "c", null),
            ("MagmaWormBody", "Magma Worm", "Магмовый червь", 2400, "c", null),
            ("ElectricWormBody", "Overloading Worm", "Перегружающий червь", 12000, "c", null),
            ("RoboBallBossBody", "Solus Control Unit", "Блок управления Солус", 2500, "fcm", "EntityStates.RoboBallBoss.Weapon.DeployMinions"),
            ("GrandParentBody", "Grandparent", "Прародитель", 10000, "c", "EntityStates.GrandParentBoss.Offspring"),
            ("TitanGoldBody", "Aurelionite", "Аурелионит", 4500, "c", null),
            ("RoboBallMiniBody", "Solus Probe", "Зонд Солус", 100, "fm", null),
            ("ParentBody", "Parent", "Родитель", 480, "", null),
            ("VoidInfestorBody", "Void Infestor", "Паразит пустоты", 30, "v", null),
            ("GolemBody", "Stone Golem", "Каменный голем", 480, "", null),
            ("Drone1Body", "Gunner Drone", "Боевой дрон", 150, "fm", null),
            ("Drone2Body", "Healing Drone", "Лечащий дрон", 150, "fm", null)
        };

        // scene, English, Russian, type, credit (-1: no director), flags (b bazaar, a arena)
        private static readonly (string, string, string, SceneType, int, string)[] Scenes =
        {
            ("golemplains", "Titanic Plains", "Титанические равнины", SceneType.Stage, 220, ""),
            ("blackbeach", "Distant Roost", "Далёкий насест", SceneType.Stage, 220, ""),
            ("goolake", "Abandoned Aqueduct", "Заброшенный акведук", SceneType.Stage, 240, ""),
            ("foggyswamp", "Wetland Aspect", "Болотный край", SceneType.Stage, 240, ""),
            ("frozenwall", "Rallypoint Delta", "Пункт сбора «Дельта»", SceneType.Stage, 260, ""),
            ("wispgraveyard", "Scorched Acres", "Выжженные акры", SceneType.Stage, 260, ""),
            ("dampcavesimple", "Abyssal Depths", "Бездонные глубины", SceneType.Stage, 280, ""),
            ("shipgraveyard", "Siren's Call", "Зов сирены", SceneType.Stage, 280, ""),
            ("rootjungle", "Sundered Grove", "Расколотая роща", SceneType.Stage, 280, ""),
            ("skymeadow", "Sky Meadow", "Небесный луг", SceneType.Stage, 300, ""),
            ("bazaar", "Bazaar Between Time", "Базар вне времени", SceneType.Intermission, 0, "b"),
            ("arena", "Void Fields", "Поля пустоты", SceneType.Intermission, -1, "a")
        };

        private static readonly string[] Hazards =
        {
            "FireMeatBallPool", "LunarExploderProjectileDotZone", "BossMiniMushSporeGrenadeProjectileDotZone", "SporeGrenadeProjectileDotZone",
            "SporeGrenadeProjectileDotZoneSimple", "MolotovProjectileDotZone", "BM_SporeGrenadeProjectileDotZone", "GoopPuddle", "GoopPuddleBig",
            "MushShotDotZone", "SporeSpitDotZone"
        };

        private static void Text(string token, string english, string russian) { En[token] = english; Ru[token] = russian; }

        private static T Def<T>(string name) where T : ScriptableObject, new() { var def = ScriptableObject.CreateInstance<T>(); def.name = name; return def; }

        private static GameObject Prefab(string name, Transform parent, params Type[] components)
        {
            var prefab = Engine.Prefab(name, components);
            if (parent) prefab.transform.SetParent(parent, false);
            return prefab;
        }

        private static void Register(string path, UnityEngine.Object asset) => LegacyResourcesAPI.Resources[path] = asset;

        internal static void Build()
        {
            var expansions = new[] { "DLC1", "DLC4" }.Select(name => Def<ExpansionDef>(name)).ToArray();
            ExpansionCatalog.expansionDefs = expansions;
            foreach (var tier in Enum.GetValues<ItemTier>().Append(Hallowed)) { var def = Def<ItemTierDef>(tier == Hallowed ? "HallowedDef" : tier + "Def"); def.tier = tier; ItemTierCatalog.tierDefs[tier] = def; }
            BuildItems();
            BuildElites();
            PickupCatalog.Build();
            CU8Content.Artifacts.Devotion = Def<ArtifactDef>("Devotion");
            DevotionInventoryController.activationSoundEventDef = Def<NetworkSoundEventDef>("nseDevotionActivation");
            BuildBodiesAndMasters();
            BuildInteractables();
            BuildEffects();
            BuildUserInterface();
            BuildScenes();
            BuildTexts();
            Language.Add("en", En);
            Language.Add("RU", Ru);
        }

        private static void BuildItems()
        {
            var defs = new List<ItemDef>();
            foreach (var (name, tier, english, russian, flags, expansion) in Items)
            {
                var def = Def<ItemDef>(name);
                def.itemIndex = (ItemIndex)defs.Count;
                def.tier = tier;
                def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
                def.hidden = flags.Contains('h');
                def.canRemove = !flags.Contains('k');
                def.tags = flags.Select(flag => flag switch { 's' => ItemTag.Scrap, 'i' => ItemTag.InteractableRelated, 'c' => ItemTag.CannotCopy, _ => ItemTag.Any })
                    .Where(tag => tag != ItemTag.Any).ToArray();
                def.requiredExpansion = expansion == null ? null : ExpansionCatalog.FindByName(expansion);
                Text(def.nameToken, english, russian);
                defs.Add(def);
            }
            ItemCatalog.itemDefs = defs.ToArray();
            foreach (var holder in new[] { typeof(RoR2Content.Items), typeof(DLC1Content.Items), typeof(CU8Content.Items) })
                foreach (var field in holder.GetFields()) field.SetValue(null, ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(field.Name)));
        }

        private static void BuildElites()
        {
            var buffs = new List<BuffDef>();
            var equipment = new List<EquipmentDef>();
            var elites = new List<EliteDef>();
            foreach (var (buffName, equipmentName, level, token, english, russian, expansion) in Elites)
            {
                var buff = Def<BuffDef>(buffName);
                buff.buffIndex = (BuffIndex)buffs.Count;
                buff.isElite = true;
                buffs.Add(buff);
                var aspect = Def<EquipmentDef>(equipmentName);
                aspect.equipmentIndex = (EquipmentIndex)equipment.Count;
                aspect.passiveBuffDef = buff;
                aspect.nameToken = "EQUIPMENT_" + buffName.ToUpperInvariant() + "_NAME";
                equipment.Add(aspect);
                var elite = Def<EliteDef>("Elite" + buffName.Substring(5));
                elite.eliteIndex = (EliteIndex)elites.Count;
                elite.devotionLevel = level;
                elite.eliteEquipmentDef = aspect;
                elite.modifierToken = token;
                elite.requiredExpansion = expansion == null ? null : ExpansionCatalog.FindByName(expansion);
                elites.Add(elite);
                Text(token, english, russian);
                Text(aspect.nameToken, string.Format(english, "Aspect").Trim(), "Аспект: " + string.Format(russian, "").Trim());
            }
            BuffCatalog.buffDefs = buffs.ToArray();
            EquipmentCatalog.equipmentDefs = equipment.ToArray();
            EliteCatalog.eliteDefs = elites.ToArray();
        }

        private static void BuildBodiesAndMasters()
        {
            var bodies = new List<GameObject>();
            foreach (var (name, english, russian, health, flags, state) in Bodies)
            {
                var stem = name.Substring(0, name.Length - 4);
                var prefab = Prefab(name, null, typeof(NetworkIdentity), typeof(TeamComponent), typeof(HealthComponent), typeof(CharacterMotor), typeof(CapsuleCollider),
                    typeof(InputBankTest), typeof(ModelLocator), typeof(EntityStateMachine), typeof(AkGameObj), typeof(Interactor), typeof(CharacterBody));
                var model = Prefab("mdl" + stem, prefab.transform, typeof(SkinnedMeshRenderer), typeof(HurtBox), typeof(EntityLocator), typeof(AkGameObj));
                model.GetComponent<HurtBox>().healthComponent = prefab.GetComponent<HealthComponent>();
                model.GetComponent<EntityLocator>().entity = prefab;
                prefab.GetComponent<ModelLocator>().modelTransform = model.transform;
                var body = prefab.GetComponent<CharacterBody>();
                body.bodyIndex = (BodyIndex)bodies.Count;
                body.baseNameToken = stem.ToUpperInvariant() + "_BODY_NAME";
                body.baseMaxHealth = health;
                body.isFlying = flags.Contains('f');
                body.isChampion = flags.Contains('c');
                body.bodyFlags = (flags.Contains('m') ? CharacterBody.BodyFlags.Mechanical : 0) | (flags.Contains('v') ? CharacterBody.BodyFlags.Void : 0);
                body.portraitIcon = new Texture2D(1, 1) { name = "tex" + stem + "Icon" };
                if (state != null && state.EndsWith("Death")) body.deathStateTypeName = state;
                else body.specialStateTypeName = state;
                Text(body.baseNameToken, english, russian);
                bodies.Add(prefab);
            }
            BodyCatalog.bodyPrefabs = bodies.ToArray();
            RoR2Content.BodyPrefabs.HereticBody = BodyCatalog.FindBodyPrefab("HereticBody").GetComponent<CharacterBody>();

            var masters = new List<GameObject>();
            foreach (var prefab in bodies.Where(b => !b.name.StartsWith("Devoted") && b.name != "CommandoBody"))
            {
                var stem = prefab.name.Substring(0, prefab.name.Length - 4);
                masters.Add(Master(stem + "Master", prefab, ("Attack" + stem, AISkillDriver.TargetType.CurrentEnemy, SkillSlot.Primary),
                    ("Chase" + stem, AISkillDriver.TargetType.CurrentEnemy, SkillSlot.None), ("Wander" + stem, AISkillDriver.TargetType.Custom, SkillSlot.None)));
            }
            var devoted = Master("DevotedLemurianMaster", BodyCatalog.FindBodyPrefab("DevotedLemurianBody"),
                ("DevotedShoot", AISkillDriver.TargetType.CurrentEnemy, SkillSlot.Primary), ("ReturnToLeader", AISkillDriver.TargetType.CurrentLeader, SkillSlot.None),
                ("WaitNearLeader", AISkillDriver.TargetType.CurrentLeader, SkillSlot.None), ("DevotedChase", AISkillDriver.TargetType.CurrentEnemy, SkillSlot.None));
            devoted.AddComponent<DevotedLemurianController>();
            masters.Add(devoted);
            var player = Master("CommandoMaster", BodyCatalog.FindBodyPrefab("CommandoBody"));
            player.AddComponent<PlayerCharacterMasterController>();
            player.GetComponent<CharacterMaster>().destroyOnBodyDeath = false;
            masters.Add(player);
            MasterCatalog.masterPrefabs = masters.ToArray();
        }

        /// <summary>A master prefab; with drivers it is an AI master, each chase driver yielding to the attack before it.</summary>
        private static GameObject Master(string name, GameObject bodyPrefab, params (string name, AISkillDriver.TargetType target, SkillSlot slot)[] drivers)
        {
            var prefab = Prefab(name, null, typeof(NetworkIdentity), typeof(Inventory), typeof(MinionOwnership), typeof(CharacterMaster));
            prefab.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            if (drivers.Length == 0) return prefab;
            prefab.AddComponent<BaseAI>().aimVectorDampTime = 0.1f;
            AISkillDriver previous = null;
            foreach (var (driverName, target, slot) in drivers)
            {
                var driver = prefab.AddComponent<AISkillDriver>();
                (driver.customName, driver.moveTargetType, driver.skillSlot) = (driverName, target, slot);
                if (driverName.StartsWith("Chase") && previous) driver.nextHighPriorityOverride = previous;
                previous = driver;
            }
            return prefab;
        }

        /// <summary>A model under the parent: each renderer gets a material with a blank texture.</summary>
        private static GameObject Model(GameObject parent, string name, params Type[] renderers)
        {
            var model = Prefab(name, parent.transform, renderers);
            foreach (var renderer in model.GetComponents<Renderer>())
            {
                renderer.sharedMaterials = new[] { new Material(name + "Material", "_MainTex", "_Color") };
                renderer.sharedMaterials[0].SetTexture(Shader.PropertyToID("_MainTex"), new Texture2D(1, 1) { name = "tex" + name });
            }
            return model;
        }

        private static InteractableSpawnCard Card(string name, GameObject prefab, int cost, bool skipWithDevotion = false)
        {
            var card = Def<InteractableSpawnCard>(name);
            (card.prefab, card.directorCreditCost, card.skipSpawnWhenDevotionArtifactEnabled) = (prefab, cost, skipWithDevotion);
            return card;
        }

        private static GameObject Purchasable(string name, CostTypeIndex costType, int cost, string contextToken, params Type[] components)
        {
            var prefab = Prefab(name, null, new[] { typeof(NetworkIdentity), typeof(PurchaseInteraction), typeof(Highlight) }.Concat(components).ToArray());
            var purchase = prefab.GetComponent<PurchaseInteraction>();
            (purchase.costType, purchase.cost, purchase.contextToken) = (costType, cost, contextToken);
            Model(prefab, "mdl" + name, typeof(MeshRenderer));
            return prefab;
        }

        private static void BuildInteractables()
        {
            var egg = Prefab("LemurianEgg", null, typeof(NetworkIdentity), typeof(PickupPickerController), typeof(LemurianEggController), typeof(Highlight));
            Model(egg, "mdlLemurianEgg", typeof(MeshRenderer));
            var picker = egg.GetComponent<PickupPickerController>();
            // The Hallowed mod lets its tier be offered at eggs too.
            picker.forceAllowedTiers = new[] { ItemTier.Tier1, ItemTier.Lunar, ItemTier.VoidTier1, Hallowed }.Select(ItemTierCatalog.GetItemTierDef).ToArray();
            picker.contextString = "LEMURIAN_EGG_CONTEXT";
            egg.GetComponent<LemurianEggController>().masterPrefab = MasterCatalog.FindMasterPrefab("DevotedLemurianMaster");
            Addressables.Assets["RoR2/CU8/LemurianEgg/LemurianEgg.prefab"] = egg;
            EggCard = new DirectorCard { spawnCard = Card("iscLemurianEgg", egg, 10) };

            var printers = new[] { ("Duplicator", CostTypeIndex.WhiteItem, ItemTier.Tier1, 6), ("DuplicatorLarge", CostTypeIndex.GreenItem, ItemTier.Tier2, 10),
                ("DuplicatorMilitary", CostTypeIndex.RedItem, ItemTier.Tier3, 20), ("DuplicatorWild", CostTypeIndex.BossItem, ItemTier.Boss, 12) }
                .Select(p =>
                {
                    var printer = Purchasable(p.Item1, p.Item2, 1, "DUPLICATOR_CONTEXT", typeof(ShopTerminalBehavior));
                    printer.GetComponent<ShopTerminalBehavior>().dropTier = p.Item3;
                    Addressables.Assets[$"RoR2/Base/{p.Item1}/{p.Item1}.prefab"] = printer;
                    return new DirectorCard { spawnCard = Card("isc" + p.Item1, printer, p.Item4) };
                }).ToArray();
            var chest = new DirectorCard { spawnCard = Card("iscChest1", Purchasable("Chest1", CostTypeIndex.Money, 25, "CHEST1_CONTEXT", typeof(ChestBehavior)), 15) };
            var drones = new[] { "Drone1", "Drone2" }.Select(name =>
            {
                var drone = Purchasable(name + "Broken", CostTypeIndex.Money, 40, "DRONE_CONTEXT", typeof(SummonMasterBehavior));
                drone.GetComponent<SummonMasterBehavior>().masterPrefab = MasterCatalog.FindMasterPrefab(name + "Master");
                return new DirectorCard { spawnCard = Card("iscBroken" + name, drone, 15, true) };
            }).ToArray();
            InteractableSelection = Def<DirectorCardCategorySelection>("dccsInteractables");
            foreach (var (category, weight, cards) in new[] { ("Chests", 1f, new[] { chest }), ("Drones", 0.5f, drones), ("Duplicator", 0.5f, printers) })
            {
                int index = InteractableSelection.AddCategory(category, weight);
                foreach (var card in cards) InteractableSelection.AddCard(index, card);
            }

            var inventory = Prefab("DevotionMinionInventory", null, typeof(NetworkIdentity), typeof(Inventory), typeof(TeamFilter), typeof(DevotionInventoryController));
            Register("Prefabs/NetworkedObjects/DevotionMinionInventory", inventory);
            var pickup = Prefab("GenericPickup", null, typeof(NetworkIdentity), typeof(GenericPickupController));
            var display = Prefab("PickupDisplay", pickup.transform, typeof(PickupDisplay));
            display.GetComponent<PickupDisplay>().modelRenderer = Model(display, "PickupModel", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            display.GetComponent<PickupDisplay>().particleRenderer = Model(display, "PickupParticles", typeof(ParticleSystemRenderer)).GetComponent<ParticleSystemRenderer>();
            Register("Prefabs/NetworkedObjects/GenericPickup", pickup);
            var money = Prefab("BonusMoneyPack", null, typeof(NetworkIdentity), typeof(MoneyPickup));
            Model(money, "mdlMoneyPack", typeof(MeshRenderer));
            Model(money, "MoneyPackGlow", typeof(ParticleSystemRenderer));
            Register("Prefabs/NetworkedObjects/BonusMoneyPack", money);
            var sun = Prefab("GrandParentSun", null, typeof(NetworkIdentity), typeof(GenericOwnership), typeof(GrandParentSunController));
            Model(sun, "SunModel", typeof(MeshRenderer));
            Register("Prefabs/NetworkedObjects/GrandParentSun", sun);
        }

        private static void BuildEffects()
        {
            foreach (var name in new[] { "LemurianEggHatching", "CoinEmitter", "TeleportOutBoom" })
            {
                var effect = Prefab(name, null, typeof(EffectComponent), typeof(ParticleSystemRenderer));
                Register("Prefabs/Effects/" + name, effect);
            }
            foreach (var name in new[] { "IcicleAura", "AffixHauntedWard", "AffixEarthBodyAttachment" })
            {
                var aura = Prefab(name, null, typeof(NetworkIdentity), typeof(NetworkedBodyAttachment));
                Model(aura, name + "Effect", typeof(ParticleSystemRenderer));
                Register("Prefabs/NetworkedObjects/" + name, aura);
            }
            var fire = Prefab("FireAura", null, typeof(NetworkIdentity), typeof(FireAuraController));
            Model(fire, "FireAuraEffect", typeof(ParticleSystemRenderer));
            Register("Prefabs/NetworkedObjects/FireAura", fire);
            foreach (var name in Hazards) Register("Prefabs/Projectiles/" + name, Prefab(name, null, typeof(ProjectileController), typeof(ProjectileDotZone)));
            foreach (var name in new[] { "FireTornado", "TankerIgniteDoTProjectile", "CommandoGrenadeProjectile" })
                Register("Prefabs/Projectiles/" + name, Prefab(name, null, typeof(ProjectileController), typeof(ProjectileOverlapAttack)));
            Register("Prefabs/Projectiles/FireTrail", Prefab("FireTrail", null, typeof(ProjectileController), typeof(DamageTrail)));
        }

        private static T Ui<T>(string name, Transform parent) where T : Component => Prefab(name, parent, typeof(RectTransform), typeof(T)).GetComponent<T>();

        private static void BuildUserInterface()
        {
            var button = Ui<MPButton>("PickupButton", null);
            button.gameObject.AddComponent<TooltipProvider>();
            Ui<HGTextMeshProUGUI>("Label", button.transform);
            var panel = Ui<PickupPickerPanel>("PickupPickerPanel", null);
            panel.buttonPrefab = button.gameObject;
            panel.buttonContainer = Ui<RectTransform>("ButtonContainer", panel.transform);
            Addressables.Assets["RoR2/Base/UI/PickupPickerPanel.prefab"] = panel.gameObject;
            ((GameObject)Addressables.Assets["RoR2/CU8/LemurianEgg/LemurianEgg.prefab"]).GetComponent<PickupPickerController>().panelPrefab = panel.gameObject;

            var strip = Ui<ScoreboardStrip>("ScoreboardStrip", null);
            (strip.nameLabel, strip.moneyText, strip.itemCountText) = (Ui<TextMeshProUGUI>("NameLabel", strip.transform), Ui<TextMeshProUGUI>("MoneyText", strip.transform), Ui<TextMeshProUGUI>("ItemCountText", strip.transform));
            (strip.classIcon, strip.userAvatar, strip.equipmentIcon, strip.keyItemIcon) = (Ui<RawImage>("ClassIcon", strip.transform), Ui<RawImage>("UserAvatar", strip.transform),
                Ui<RawImage>("EquipmentIcon", strip.transform), Ui<RawImage>("KeyItemIcon", strip.transform));
            strip.itemInventoryDisplay = Ui<ItemInventoryDisplay>("ItemInventoryDisplay", strip.transform);
            var scoreboard = Ui<ScoreboardController>("ScoreboardPanel", null);
            scoreboard.stripPrefab = strip.gameObject;
            scoreboard.container = Ui<RectTransform>("Container", scoreboard.transform);
            Register("Prefabs/UI/ScoreboardPanel", scoreboard.gameObject);

            var statStrip = Ui<RectTransform>("StatStrip", null);
            Ui<TextMeshProUGUI>("StatNameLabel", statStrip);
            Ui<TextMeshProUGUI>("PointValueLabel", statStrip);
            var pageButton = Ui<MPButton>("PlayerPageButton", null);
            pageButton.gameObject.AddComponent<TooltipProvider>();
            Ui<RawImage>("Portrait", pageButton.transform);
            var report = Ui<GameEndReportPanelController>("GameEndReportPanel", null);
            var navigation = Ui<CarouselNavigationController>("PlayerNavigation", report.transform);
            navigation.buttonPrefab = pageButton.gameObject;
            navigation.buttonContainer = Ui<RectTransform>("Buttons", navigation.transform);
            report.playerNavigationController = navigation;
            report.selectedPlayerEffectRoot = Ui<RectTransform>("SelectedPlayerEffect", navigation.transform);
            report.statContentArea = Ui<RectTransform>("Stats", report.transform);
            report.unlockContentArea = Ui<RectTransform>("Unlocks", report.transform);
            report.statStripPrefab = statStrip.gameObject;
            report.unlockStripPrefab = Ui<RectTransform>("UnlockStrip", null).gameObject;
            report.playerBodyPortraitImage = Ui<RawImage>("BodyPortrait", report.transform);
            (report.playerBodyLabel, report.playerUsernameLabel, report.totalPointsLabel) = (Ui<TextMeshProUGUI>("BodyLabel", report.transform),
                Ui<TextMeshProUGUI>("UsernameLabel", report.transform), Ui<TextMeshProUGUI>("TotalPointsLabel", report.transform));
            report.finalMessageLabel = Ui<HGTextMeshProUGUI>("FinalMessageLabel", report.transform);
            report.killerPanelObject = Ui<RectTransform>("KillerPanel", report.transform).gameObject;
            report.itemInventoryDisplay = Ui<ItemInventoryDisplay>("ItemInventoryDisplay", report.transform);
            Register("Prefabs/UI/GameEndReportPanel", report.gameObject);
        }

        private static void BuildScenes()
        {
            SceneCatalog.sceneDefs = Scenes.Select(scene =>
            {
                var (name, english, russian, type, credit, flags) = scene;
                var def = Def<SceneDef>(name);
                (def.cachedName, def.nameToken, def.sceneType, def.interactableCredit) = (name, "MAP_" + name.ToUpperInvariant() + "_TITLE", type, credit);
                def.suppressNpcEntry = flags.Contains('b');
                def.preventStageAdvanceCounter = type != SceneType.Stage;
                def.playersOnly = flags.Contains('a');
                def.hasAirNodes = !flags.Contains('a');
                Text(def.nameToken, english, russian);
                return def;
            }).ToArray();
            StageOrder = SceneCatalog.sceneDefs.Where(scene => scene.sceneType == SceneType.Stage).ToArray();
        }

        private static void BuildTexts()
        {
            foreach (var item in ItemCatalog.itemDefs)
                Text(item.nameToken.Replace("_NAME", "_PICKUP"), item.tier switch
                {
                    ItemTier.Tier1 => "A common item.", ItemTier.Tier2 => "An uncommon item.", ItemTier.Tier3 => "A legendary item.",
                    ItemTier.Boss => "A boss item.", ItemTier.Lunar => "A lunar item.", Hallowed => "A hallowed item.", _ => "A void item."
                }, item.tier switch
                {
                    ItemTier.Tier1 => "Обычный предмет.", ItemTier.Tier2 => "Необычный предмет.", ItemTier.Tier3 => "Легендарный предмет.",
                    ItemTier.Boss => "Предмет босса.", ItemTier.Lunar => "Лунный предмет.", Hallowed => "Освящённый предмет.", _ => "Предмет пустоты."
                });
            Text("LEMURIAN_EGG_CONTEXT", "Offer an item", "Поднести предмет");
            Text("DUPLICATOR_CONTEXT", "Print ({0})", "Печатать ({0})");
            Text("CHEST1_CONTEXT", "Open chest ({0})", "Открыть сундук ({0})");
            Text("DRONE_CONTEXT", "Repair drone ({0})", "Починить дрона ({0})");
            Text("COST_WHITEITEM", "1 white item", "1 белый предмет");
            Text("COST_GREENITEM", "1 green item", "1 зелёный предмет");
            Text("COST_REDITEM", "1 red item", "1 красный предмет");
            Text("COST_BOSSITEM", "1 boss item", "1 предмет босса");
            Text("STAT_NAME_VALUE_FORMAT", "{0}: {1}", "{0}: {1}");
            Text("STATNAME_TOTALITEMSCOLLECTED", "Items held", "Предметов");
            Text("STATNAME_GOLD", "Gold", "Золото");
            Text("STATNAME_STAGESCLEARED", "Stages cleared", "Этапов пройдено");
            Text("GAME_RESULT_UNKNOWN", "The run has ended.", "Забег окончен.");
        }
    }
}
