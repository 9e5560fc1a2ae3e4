// Stand-in for the game's types: the local player, their camera, movement and hotbar inventory.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class Player : MonoBehaviour
    {
        public static Player Local => Singleton<Player>.Instance;
        public bool IsInVehicle, IsSleeping, IsArrested;
    }

    public partial class PlayerCamera : MonoBehaviour
    {
        public Camera Camera;
        readonly List<string> _ui = new();
        /// <summary>Whether the mouse turns the view.</summary>
        public bool canLook { get; private set; } = true;
        public int ActiveUIElementCount => _ui.Count;
        public void AddActiveUIElement(string name) { if (!_ui.Contains(name)) _ui.Add(name); }
        public void RemoveActiveUIElement(string name) => _ui.Remove(name);
        public void SetCanLook(bool c) => canLook = c;
    }

    public partial class PlayerMovement : MonoBehaviour
    {
        public bool CanMove = true;
    }

    /// <summary>One hotbar slot.</summary>
    public partial class ItemSlot : Il2CppObjectBase
    {
        public ItemInstance ItemInstance { get; internal set; }
        /// <summary>Adds to (or takes from) the stack; an emptied slot holds nothing.</summary>
        public void ChangeQuantity(int change)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }

    /// <summary>8 hotbar slots; new items top up stacks of the same id first, then fill empty slots.</summary>
    public partial class PlayerInventory : MonoBehaviour
    {
        public readonly List<ItemSlot> hotbarSlots = new();
        /// <summary>The slot in hand, or null for empty hands.</summary>
        public ItemSlot equippedSlot;
        public PlayerInventory() { for (int i = 0; i < 8; i++) hotbarSlots.Add(new ItemSlot()); }

        /// <summary>What is in hand when it is a tool or weapon (the host sets it; none here).</summary>
        public Equippable Equippable;

        static bool Same(ItemInstance a, string id) => a != null && string.Equals(a.ID, id, StringComparison.OrdinalIgnoreCase);

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            if (item == null) return false;
            int room = 0;
            foreach (var s in hotbarSlots)
                room += s.ItemInstance == null ? item.StackLimit
                      : Same(s.ItemInstance, item.ID) ? Math.Max(0, s.ItemInstance.StackLimit - s.ItemInstance.Quantity) : 0;
            return room >= quantity;
        }

        /// <summary>Puts in as much of the item as fits.</summary>
        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null) return;
            int left = item.Quantity;
            foreach (var s in hotbarSlots)
            {
                if (left <= 0 || !Same(s.ItemInstance, item.ID)) continue;
                int n = Math.Min(left, s.ItemInstance.StackLimit - s.ItemInstance.Quantity);
                if (n > 0) { s.ChangeQuantity(n); left -= n; }
            }
            foreach (var s in hotbarSlots)
            {
                if (left <= 0 || s.ItemInstance != null) continue;
                int n = Math.Min(left, item.StackLimit);
                s.ItemInstance = new ItemInstance(item.Definition, n);
                left -= n;
            }
        }

        public uint GetAmountOfItem(string id)
        {
            uint n = 0;
            foreach (var s in hotbarSlots) if (Same(s.ItemInstance, id)) n += (uint)s.ItemInstance.Quantity;
            return n;
        }

        public void RemoveAmountOfItem(string id, uint amount = 1)
        {
            foreach (var s in hotbarSlots)
            {
                if (amount == 0) return;
                if (!Same(s.ItemInstance, id)) continue;
                int n = (int)Math.Min(amount, (uint)s.ItemInstance.Quantity);
                s.ChangeQuantity(-n);
                amount -= (uint)n;
            }
        }
    }
}
