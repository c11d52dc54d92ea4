// Stand-in for RoR2's Inventory: permanent and temporary item stacks, acquisition order and equipment.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class Inventory : NetworkBehaviour
    {
        private int[] permanent = new int[ItemCatalog.itemCount];
        private int[] temporary = new int[ItemCatalog.itemCount];
        public readonly List<ItemIndex> itemAcquisitionOrder = new();
        public event Action onInventoryChanged;
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public EquipmentLocation activeEquipmentLocation => default;

        /// <summary>Items that a companion may copy from its owner: all but those tagged CannotCopy.</summary>
        public static Func<ItemIndex, bool> defaultItemCopyFilterDelegate =
            index => ItemCatalog.GetItemDef(index) is ItemDef def && def && !def.ContainsTag(ItemTag.CannotCopy);

        private static bool Valid(ItemIndex index) => (uint)index < (uint)ItemCatalog.itemCount;
        public int GetItemCountPermanent(ItemIndex itemIndex) => Valid(itemIndex) ? permanent[(int)itemIndex] : 0;
        public int GetItemCountTemporary(ItemIndex itemIndex) => Valid(itemIndex) ? temporary[(int)itemIndex] : 0;
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemporary(itemIndex);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, count);
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, -Math.Min(count, GetItemCountPermanent(itemIndex)));
        public void GiveItemTemporary(ItemIndex itemIndex, int count = 1) => Change(temporary, itemIndex, count);
        public void RemoveItemTemporary(ItemIndex itemIndex, int count = 1) => Change(temporary, itemIndex, -Math.Min(count, GetItemCountTemporary(itemIndex)));

        /// <summary>
        /// Unlike RoR2's Inventory, whose item changes return early with only a warning off the
        /// server, this stub changes stacks on any side and needs no active server.
        /// </summary>
        private void Change(int[] stacks, ItemIndex itemIndex, int delta)
        {
            if (!Valid(itemIndex) || delta == 0) return;
            stacks[(int)itemIndex] += delta;
            bool held = GetItemCountEffective(itemIndex) > 0;
            if (held && !itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            else if (!held) itemAcquisitionOrder.Remove(itemIndex);
            onInventoryChanged?.Invoke();
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, in EquipmentLocation location)
        {
            if (currentEquipmentIndex == newEquipmentIndex) return;
            currentEquipmentIndex = newEquipmentIndex;
            onInventoryChanged?.Invoke();
        }

        /// <summary>Turns stacks of one item into another: the take happens first, the give on finish.</summary>
        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex, newItemIndex;
            public int maxToTransform;

            public struct StackValues { public int permanentStacks, temporaryStacks; }
            public struct TakenItem { public ItemIndex itemIndex; public StackValues stackValues; }

            public struct TakeResult
            {
                public Inventory inventory;
                public TakenItem takenItem;
                public ItemIndex newItemIndex;
                public void FinishTransformation()
                {
                    if (inventory && newItemIndex != ItemIndex.None)
                        inventory.GiveItemPermanent(newItemIndex, takenItem.stackValues.permanentStacks + takenItem.stackValues.temporaryStacks);
                }
            }

            /// <summary>Takes up to maxToTransform stacks, permanent ones first.</summary>
            public bool TryTake(Inventory inventory, out TakeResult result)
            {
                int permanentStacks = Math.Min(maxToTransform, inventory.GetItemCountPermanent(originalItemIndex));
                int temporaryStacks = Math.Min(maxToTransform - permanentStacks, inventory.GetItemCountTemporary(originalItemIndex));
                result = new TakeResult
                {
                    inventory = inventory, newItemIndex = newItemIndex,
                    takenItem = new TakenItem { itemIndex = originalItemIndex, stackValues = new StackValues { permanentStacks = permanentStacks, temporaryStacks = temporaryStacks } }
                };
                if (permanentStacks + temporaryStacks == 0) return false;
                inventory.RemoveItemPermanent(originalItemIndex, permanentStacks);
                inventory.RemoveItemTemporary(originalItemIndex, temporaryStacks);
                return true;
            }
        }
    }
}
