using UnityEngine;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// Definition of one placeable item.
/// </summary>
internal sealed class ItemSpec
{
    public string Id;                      // unprefixed; final id is Kit.Prefix + Id
    public string Name;
    public string Description;
    public float Price;
    public PlaceKind Kind;
    public System.Func<GameObject> BuildModel;   // full part, ghost-ready; called per preview+spawn
    public System.Func<GameObject> IconModel;    // optional, for the inventory icon render
    /// <summary>
    /// An inventory stack defaults to 10, and RotateStep defaults to a quarter turn in degrees.
    /// </summary>
    public int StackLimit = 10;
    public float RotateStep = 90f;
    public Color IconColor = Color.gray;         // legacy placeholder — the icon render is the face
    public string[] Stores;
    public bool NotSold;
    /// <summary>true = FYB already carries an item under this id: we retire our copy to the backdoor
    /// so their card (and icon) win, and everyone logs in with their own items. false = the version
    /// FYB ships has no such item (plank/nail), so ours takes the slot.</summary>
    public bool SoldWithFyb;
    /// <summary>0–1 over the ghost's Y extent; only for ItemPlaced.</summary>
    public float FitLift;
    /// <summary>Bounds of the model as shaped for RESTING, local to its parent: the foundation's flat
    /// plated top (tile highlight + height), each floor tile's wooden surface (floor highlight). Null
    /// falls back to the previous model-wide height.</summary>
    public Bounds? FitBounds;
    /// <summary>The ghost built at Spec time — no geometry, unparented — so a UI prefab can read its
    /// TextMeshPro text before anyone has looked at the item.</summary>
    public GameObject Template;
}
