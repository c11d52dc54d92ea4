// Stand-in for RoR2's definitions and catalogs: items, tiers, equipment, buffs, elites, pickups, artifacts, expansions.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum EliteIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    /// <summary>
    /// The tiers listed here have the same numbers as in RoR2, but the game's enum also has
    /// AssignedAtRuntime after VoidBoss, and this stub leaves it out.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    /// <summary>
    /// This stub declares only eight tags, while RoR2's ItemTag enum has many more, with
    /// OnKillEffect right after Utility, so every tag from Scrap on has a different number here
    /// than in the game.
    /// </summary>
    public enum ItemTag { Any, Damage, Healing, Utility, Scrap, WorldUnique, InteractableRelated, CannotCopy }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public string nameToken;
        public bool canRemove = true;
        public bool hidden;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ExpansionDef requiredExpansion;
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        public static int itemCount => itemDefs.Length;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, itemDefs.Length).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex itemIndex) => (uint)itemIndex < (uint)itemDefs.Length ? itemDefs[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(def => def.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> tierDefs = new();
        public static ItemTierDef GetItemTierDef(ItemTier tier) => tierDefs.TryGetValue(tier, out var def) ? def : null;
    }

    public struct EquipmentLocation { }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public BuffDef passiveBuffDef;
        public string nameToken;
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (uint)index < (uint)equipmentDefs.Length ? equipmentDefs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) => equipmentDefs.FirstOrDefault(def => def.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isElite;
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => (uint)index < (uint)buffDefs.Length ? buffDefs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => buffDefs.FirstOrDefault(def => def.name == name)?.buffIndex ?? BuffIndex.None;
    }

    public class EliteDef : ScriptableObject
    {
        public enum DevotionEvolutionLevel { None, Low, Medium, High }
        public EliteIndex eliteIndex = EliteIndex.None;
        public DevotionEvolutionLevel devotionLevel;
        public EquipmentDef eliteEquipmentDef;
        public string modifierToken;
        public ExpansionDef requiredExpansion;
        /// <summary>An elite of an expansion is available only in runs with that expansion.</summary>
        public bool IsAvailable() => !requiredExpansion || Run.instance && Run.instance.IsExpansionEnabled(requiredExpansion);
    }

    /// <summary>Runs callbacks once a catalog is ready; later callbacks run at once.</summary>
    public class ResourceAvailability
    {
        private readonly List<Action> callbacks = new();
        public bool available { get; private set; }
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else callbacks.Add(callback);
        }
        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            foreach (var callback in callbacks) callback();
            callbacks.Clear();
        }
    }

    public static class EliteCatalog
    {
        internal static EliteDef[] eliteDefs = Array.Empty<EliteDef>();
        public static readonly ResourceAvailability availability = new();
        public static List<EliteIndex> eliteList => eliteDefs.Select(def => def.eliteIndex).ToList();
        public static EliteDef GetEliteDef(EliteIndex index) => (uint)index < (uint)eliteDefs.Length ? eliteDefs[(int)index] : null;
    }

    public class ArtifactDef : ScriptableObject { }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) => this.value = value;
        public static readonly PickupIndex none = new(-1);
        public bool isValid => value >= 0;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public string internalName;
    }

    /// <summary>Items come first, then equipment, each under its own index.</summary>
    public static class PickupCatalog
    {
        private static PickupDef[] pickupDefs = Array.Empty<PickupDef>();

        internal static void Build()
        {
            pickupDefs = ItemCatalog.itemDefs.Select(item => new PickupDef { itemIndex = item.itemIndex, nameToken = item.nameToken, internalName = "ItemIndex." + item.name })
                .Concat(EquipmentCatalog.equipmentDefs.Select(equipment => new PickupDef { equipmentIndex = equipment.equipmentIndex, nameToken = equipment.nameToken, internalName = "EquipmentIndex." + equipment.name }))
                .ToArray();
            for (int i = 0; i < pickupDefs.Length; i++) pickupDefs[i].pickupIndex = new PickupIndex(i);
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => (uint)pickupIndex.value < (uint)pickupDefs.Length ? pickupDefs[pickupIndex.value] : null;
        /// <summary>
        /// Here an item's pickup index is simply its item index, and equipment follows after all
        /// items. RoR2's catalog also holds other pickups, such as artifacts and lunar coins, and
        /// maps indices through lookup tables, so in the game a pickup index need not equal the
        /// item or equipment index.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) ? new PickupIndex((int)itemIndex) : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            EquipmentCatalog.GetEquipmentDef(equipmentIndex) ? new PickupIndex(ItemCatalog.itemCount + (int)equipmentIndex) : PickupIndex.none;
    }

    /// <summary>One pickup as offered or dropped: temporary pickups decay, rentals are lent.</summary>
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public int upgradeValue;
        public bool isRental;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0; upgradeValue = 0; isRental = false; }
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index;
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject { }

    public static class ExpansionCatalog
    {
        internal static ExpansionDef[] expansionDefs = Array.Empty<ExpansionDef>();
        public static ExpansionDef FindByName(string name) => expansionDefs.FirstOrDefault(def => def.name == name);
    }
}
