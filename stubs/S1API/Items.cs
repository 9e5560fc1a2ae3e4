// Stand-in for the S1API modding API: item builders that make and register real game item definitions, icons, shops.
using System;
using System.Collections.Generic;
using UnityEngine;
using GameDef = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;

namespace S1API.Items
{
    public enum ItemCategory { Furniture }

    /// <summary>S1API's view of a game item definition.</summary>
    public partial class ItemDefinition
    {
        /// <summary>The game's own definition, as registered in the game's Registry.</summary>
        public GameDef S1ItemDefinition { get; }
        public Equippable Equippable { get; internal set; }
        public ItemCategory Category { get; internal set; }
        internal ItemDefinition(GameDef def) { S1ItemDefinition = def; }
        public string ID => S1ItemDefinition.ID;
    }

    /// <summary>What holding the item does; only its settings are kept here.</summary>
    public partial class Equippable
    {
        public string Name { get; internal set; }
        public bool AllowPickup { get; internal set; }
        public bool AllowStore { get; internal set; }
    }

    public static partial class ItemCreator
    {
        public static ItemDefinitionBuilder CreateBuilder() => new ItemDefinitionBuilder();
        public static EquippableBuilder CreateEquippableBuilder() => new EquippableBuilder();
    }

    public partial class EquippableBuilder
    {
        readonly Equippable _e = new Equippable();
        public EquippableBuilder CreateBasicEquippable(string name) { _e.Name = name; return this; }
        public EquippableBuilder WithInteraction(bool allowPickup, bool allowStore) { _e.AllowPickup = allowPickup; _e.AllowStore = allowStore; return this; }
        public Equippable Build() => _e;
    }

    /// <summary>Fills a new game definition; Build() registers it in the game's Registry.</summary>
    public partial class ItemDefinitionBuilder
    {
        readonly GameDef _def = new GameDef();
        ItemCategory _category;
        Equippable _equippable;

        public ItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        { _def.ID = id; _def.Name = name; _def.Description = description; _category = category; return this; }
        public ItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        { _def.BasePurchasePrice = basePurchasePrice; _def.ResellMultiplier = resellMultiplier; return this; }
        public ItemDefinitionBuilder WithStackLimit(int limit) { _def.StackLimit = limit; return this; }
        public ItemDefinitionBuilder WithIcon(Sprite icon) { _def.Icon = icon; return this; }
        public ItemDefinitionBuilder WithEquippable(Equippable equippable) { _equippable = equippable; return this; }

        public ItemDefinition Build()
        {
            if (string.IsNullOrEmpty(_def.ID)) throw new InvalidOperationException("an item needs an id (WithBasicInfo)");
            Il2CppScheduleOne.Registry.Instance.AddToRegistry(_def);
            return new ItemDefinition(_def) { Category = _category, Equippable = _equippable };
        }
    }
}

namespace S1API.Rendering
{
    public static partial class IconFactory
    {
        /// <summary>No renderer here: a new blank sprite of size x size, named after the model.</summary>
        public static Sprite GenerateIconSprite(Transform target, int size, bool transparentBackground, bool orthographic, float fill)
        {
            if (target == null || size <= 0) return null;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            s.name = target.name + "_Icon";
            return s;
        }
    }
}

namespace S1API.Shops
{
    using S1API.Items;

    /// <summary>A game shop, with the items put on its shelves (this world has none).</summary>
    public partial class Shop
    {
        public string Name { get; }
        public readonly List<ItemDefinition> Items = new List<ItemDefinition>();
        internal Shop(string name) { Name = name; }
        public bool HasItem(string itemId) => Items.Exists(i => string.Equals(i.ID, itemId, StringComparison.OrdinalIgnoreCase));
        public void AddItem(ItemDefinition item) { if (item != null && !HasItem(item.ID)) Items.Add(item); }
    }

    public static partial class ShopManager
    {
        static readonly List<Shop> Shops = new List<Shop>();

        public static Shop GetShopByName(string name) => Shops.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Listings show the game definition's icon itself, so there is nothing to copy.</summary>
        public static void RefreshItemIcon(string itemId) { }
    }
}
