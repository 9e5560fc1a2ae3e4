namespace DALVOTEC.ZenroLix;

/// <summary>Where an item goes: on the ground, on a wall, or on a floor.</summary>
internal enum PlaceKind { Ground, Wall, Floor }
