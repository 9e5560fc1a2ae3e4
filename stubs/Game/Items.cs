// Stand-in for the game's types: item definitions and instances, stored-item models, equippables.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public partial class ItemDefinition : Il2CppObjectBase
    {
        public string ID, Name, Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public partial class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice, ResellMultiplier = 0.5f;
        public bool RequiresLevelToPurchase = true;
        public Il2CppSystem.Collections.Generic.List<UI.Shop.ShopListing.CategoryInstance> ShopCategories = new();
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
    }

    public partial class BuildableItemDefinition : StorableItemDefinition
    {
        public enum EBuildSoundType { Wood }
    }

    /// <summary>A quantity of one item.</summary>
    public partial class ItemInstance : Il2CppObjectBase
    {
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }
        public ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public int Quantity { get; internal set; }
        public int StackLimit => Mathf.Max(1, Definition.StackLimit);
    }
}

namespace Il2CppScheduleOne.Storage
{
    /// <summary>The model an item shows on a storage rack, with the tiles it covers.</summary>
    public partial class StoredItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.CoordinateFootprintTilePair> _coordinateFootprintTilePairs = new();
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public partial class CoordinateFootprintTilePair : Il2CppObjectBase { }
    public partial class Grid : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Equipping
{
    public partial class Equippable : MonoBehaviour { }
    public partial class Equippable_RangedWeapon : Equippable { }
    public partial class Equippable_MeleeWeapon : Equippable { }
}
