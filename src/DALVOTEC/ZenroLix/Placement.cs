using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using DALVOTEC.FybCommon;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// The placing side: where the kit's items go down. Two kinds. A wall
/// item is held against a wall and shows whether it fits. A floor item
/// snaps to the grid of the nearest property, so it lines up with
/// everything else. Looking at one that is down offers what that item
/// does, or picking it back up.
/// </summary>
internal static class Placement
{
    private const float PlaceReach = 8f;
    private const float UseReach = 3.5f;
    private const float Tile = 0.25f;
    private const float FineTurn = 15f;

    // Bumped every time something is spawned, removed, or loaded. The screens
    // keep a list of the same things for their own purpose, and watch this
    // instead of making their own copy of the world.
    internal static int Version;

    private static readonly List<Placed> Items = new();

    private static int _rotIndex;
    private static float _turn;
    private static string _hint;

    internal sealed class Placed
    {
        public GameObject Go;
        public ItemSpec Spec;
        public PlacedRecord Rec;           // this mod's one: the file save draws from it
        public bool Active = true;
        public int Channel;                // a TV's current channel
        public string Text;                // a board's message, a register's serial
        public string Label;               // what the screens call it, e.g. "TV 1"
        public Camera Feed;                // the camera in front of a TV, if there is one here
        public bool OnShip;                // part of what's on board
        public Vector3[] Extra;            // a spawner's templates on the floor
        public object State;               // for a kind's own state, like an appliance's timer
    }
    internal static List<Placed> All => Items;

    // What the player should be told this frame, or null to show nothing.
    public static string Hint => _hint;

    // How many of this item are placed down right now.
    internal static int Count(string id)
    {
        int n = 0;
        foreach (Placed p in Items)
            if (p.Go != null && string.Equals(p.Spec.Id, id, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    // --------------------------------------------------------- save & load

    public static void Load()
    {
        // Reset first, so loading again never doubles the items in the world.
        Reset();

        List<PlacedRecord> records = null;
        try
        {
            var json = FortifyApi.GetData(Kit.SaveKey);
            if (!string.IsNullOrEmpty(json))
                records = JsonSerializer.Deserialize<List<PlacedRecord>>(json);
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't read the saved items (" + e.Message + ")."); }

        // Unreadable or empty data leaves the world empty, since Reset has already run.
        if (records == null) return;

        int restored = 0;
        foreach (PlacedRecord r in records)
        {
            ItemSpec spec = Catalog.Get(r?.Id);
            // A skipped record is not kept in Items, so the next Save leaves it out of the file.
            if (spec == null || spec.Template == null || r.Pos == null || r.Rot == null) continue;

            // The loaded record is kept as the item's Rec and rewritten in place by UpdateRecord.
            Placed p = Create(spec, V(r.Pos), Q(r.Rot), r);
            Items.Add(p);
            restored++;
            Kit.RaiseCreated(p);
        }
        Version++;
        if (restored > 0) Kit.Log?.Msg($"Put back {restored} placed item(s).");
    }

    public static void Save()
    {
        try
        {
            List<PlacedRecord> records = new();
            foreach (Placed p in Items)
            {
                // Destroyed objects compare equal to null in Unity. UpdateRecord reads their
                // transform, so they are skipped.
                if (p.Go == null) continue;
                UpdateRecord(p);
                records.Add(p.Rec);
            }
            FortifyApi.SetData(Kit.SaveKey, JsonSerializer.Serialize(records));
        }
        catch (Exception e) { Kit.Log?.Warning("Couldn't save the placed items: " + e.Message); }
    }

    // Gone and empty, ready for the next save to load.
    public static void Reset()
    {
        foreach (Placed p in Items)
        {
            // Listeners are told before the object is destroyed, so they can still reach it.
            Kit.RaiseRemoved(p);
            if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        }
        Items.Clear();
        Version++;

        DestroyGhost();
        _hint = null;
    }

    // The record the save writes, brought up to date with the item as it is now.
    internal static void UpdateRecord(Placed p)
    {
        Transform t = p.Go.transform;
        if (p.Rec == null) p.Rec = new PlacedRecord { Id = p.Spec.Id };

        p.Rec.Pos = F(t.position);
        p.Rec.Rot = F(t.rotation);
        p.Rec.Active = p.Active;
        p.Rec.Channel = p.Channel;
        p.Rec.Text = p.Text;
        // The points are stored as flat x, y, z triples: 2 points give 6 floats. When Extra is
        // null, any earlier Rec.Extra is left as it was.
        if (p.Extra != null)
        {
            float[] flat = new float[p.Extra.Length * 3];
            for (int i = 0; i < p.Extra.Length; i++)
            {
                flat[i * 3] = p.Extra[i].x;
                flat[i * 3 + 1] = p.Extra[i].y;
                flat[i * 3 + 2] = p.Extra[i].z;
            }
            p.Rec.Extra = flat;
        }
    }

    // ---------------------------------------------------------------- frame

    public static void Update()
    {
        _hint = null;
        Player player = Player.Local;
        Camera cam = GetCamera();
        if (player == null || cam == null || UiBusy(player))
        {
            HideGhost();
            return;
        }

        ItemSpec spec = Catalog.Get(EquippedId());
        if (spec != null)
        {
            if (Kit.CustomPlace.TryGetValue(spec.Id, out Kit.Placer place))
            {
                HideGhost();
                place(spec, cam, player, out _hint);
                return;
            }
            UpdatePlacing(spec, cam, player);
            return;
        }

        HideGhost();
        UpdateLooking(cam, player);
    }

    // Held in hand: a ghost shows where it would go, and a click puts it down.
    private static void UpdatePlacing(ItemSpec spec, Camera cam, Player player)
    {
        if (_ghostId != spec.Id)
        {
            DestroyGhost();
            _rotIndex = 0;
            _turn = 0f;
            CreateGhost(spec);
        }

        bool canRotate = spec.RotateStep > 0f;
        bool close = FortifyApi.KeyHeld(KeyCode.LeftAlt);
        if (FortifyApi.KeyDown(Kit.RotateKey))
        {
            if (spec.Kind == PlaceKind.Wall)
            {
                if (canRotate) _rotIndex++;
            }
            else
            {
                // Fine turns take 15°, otherwise the item's own step, otherwise 90. Repeat keeps
                // the angle in [0, 360): 350 + 15 gives 5.
                _turn = Mathf.Repeat(_turn + (close ? FineTurn : canRotate ? spec.RotateStep : 90f), 360f);
            }
        }

        string rotateHint;
        if (spec.Kind == PlaceKind.Wall) rotateHint = canRotate ? $"    [{Kit.RotateKey}] Rotate" : "";
        else rotateHint = close ? $"    [{Kit.RotateKey}] Turn {FineTurn:0}°" : $"    [{Kit.RotateKey}] Rotate";

        if (!Aim(cam, PlaceReach, player, out RaycastHit hit))
        {
            HideGhost();
            _hint = spec.Kind == PlaceKind.Wall ? "Aim at a wall" : "Aim at the ground or a floor";
            return;
        }

        string problem = null;
        Vector3 pos;
        Quaternion rot;
        if (spec.Kind == PlaceKind.Wall)
        {
            Vector3 normal = hit.normal;
            // Only near-vertical faces count as walls. The y limit of 0.35 allows roughly 20° of
            // tilt from vertical.
            if (Mathf.Abs(normal.y) > 0.35f)
            {
                HideGhost();
                _hint = "Aim at a wall, not the floor or ceiling";
                return;
            }

            // The normal is flattened to horizontal, so the item stays upright even on a slightly
            // tilted face.
            Vector3 outward = new Vector3(normal.x, 0f, normal.z).normalized;
            // A small push off the surface keeps the item's back from being drawn inside the wall.
            pos = hit.point + outward * 0.004f;
            rot = Quaternion.LookRotation(outward, Vector3.up);
            if (canRotate)
            {
                // A wall item turns about its forward axis, so it spins flat on the wall. The
                // modulo wraps the index, so a 45° step cycles through 8 angles. Max(1) keeps the
                // modulus from being zero when the step rounds 360/step down to 0.
                int steps = Mathf.Max(1, Mathf.RoundToInt(360f / spec.RotateStep));
                rot *= Quaternion.Euler(0f, 0f, spec.RotateStep * (_rotIndex % steps));
            }

            if (!FitsWall(pos, rot, hit.collider, player, close))
                problem = close ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)";
        }
        else
        {
            // A floor may slope at most about 41° (normal y of at least 0.75). GroundY and the
            // lift probes use the same limit.
            if (hit.normal.y < 0.75f)
            {
                HideGhost();
                _hint = "Aim at flat ground or a floor";
                return;
            }

            GridFrame(hit.point, out Vector3 origin, out float yaw);
            Quaternion frame = Quaternion.Euler(0f, yaw, 0f);
            pos = hit.point;
            if (!close)
            {
                // Snapping happens in the grid's own frame, so a property turned in the world
                // still snaps along its own walls. A local x of 1.37 becomes round(5.48) = 5
                // tiles, which is 1.25.
                Vector3 local = Quaternion.Inverse(frame) * (pos - origin);
                local.x = Mathf.Round(local.x / Tile) * Tile;
                local.z = Mathf.Round(local.z / Tile) * Tile;
                pos = origin + frame * local;
                // The snapped point can land on a different floor height than the hit, such as
                // past a step, so the height is looked up again. With Alt held the raw hit point
                // is kept as it is.
                pos.y = GroundY(pos, hit.point.y, player);
            }

            // This picks the grid axis nearest the camera's heading, so the item faces the way the
            // player looks, squared to the property. With a yaw of 10 and the camera at 100 the
            // delta is 90, quarter is 1, and the result is 100 plus the player's own turn.
            int quarter = Mathf.RoundToInt(Mathf.DeltaAngle(yaw, cam.transform.eulerAngles.y) / 90f);
            rot = Quaternion.Euler(0f, yaw + 90f * quarter + _turn, 0f);

            if (!Fits(pos, rot, hit.collider, player, close))
            {
                if (FortifyApi.DevKeys) problem = "Doesn't fit here (" + LastBlocker + ")";
                else problem = close ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)";
            }
        }

        ShowGhost(pos, rot, problem == null);
        if (problem != null)
        {
            _hint = problem;
            return;
        }

        string freeHint = close ? "    Free placement" : spec.Kind == PlaceKind.Floor ? "    [Hold Left Alt] Place freely" : "";
        _hint = "[Click] Place " + spec.Name + rotateHint + freeHint;
        if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) PlaceNow(spec, pos, rot);
    }

    // Puts the held item down, taking one from the equipped slot. A spawner
    // can bring its copies on the floor along as extra points.
    internal static Placed PlaceNow(ItemSpec spec, Vector3 pos, Quaternion rot, Vector3[] extra = null)
    {
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        var slot = inventory != null ? inventory.equippedSlot : null;
        // Nothing is placed unless the equipped slot holds this very item. Only then is one taken
        // from it.
        if (slot == null || slot.ItemInstance == null ||
            !string.Equals(slot.ItemInstance.ID, spec.Id, StringComparison.OrdinalIgnoreCase)) return null;

        Placed p = Create(spec, pos, rot, null, extra);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
        slot.ChangeQuantity(-1);

        // A failure here only loses the sound; the item stays placed.
        try { NetworkSingleton<BuildManager>.Instance?.PlayBuildSound(BuildableItemDefinition.EBuildSoundType.Wood, pos); }
        catch { }
        Kit.RaiseCreated(p);
        return p;
    }

    // Put down with no item at all: the dev's key for trying a feature
    // without carrying anything in.
    internal static Placed PlaceFree(ItemSpec spec, Vector3 pos, Quaternion rot)
    {
        if (spec?.Template == null) return null;
        Placed p = Create(spec, pos, rot, null);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
        Kit.RaiseCreated(p);
        return p;
    }

    private static Placed Create(ItemSpec spec, Vector3 pos, Quaternion rot, PlacedRecord rec, Vector3[] extra = null)
    {
        GameObject go = UnityEngine.Object.Instantiate(spec.Template);
        // FindPlaced finds items by this prefix, so the two must stay in step. The ghost's name
        // does not match it.
        go.name = Kit.Prefix + "Placed_" + spec.Id;
        go.transform.SetParent(null, false);
        go.transform.SetPositionAndRotation(pos, rot);
        go.SetActive(true);

        Placed p = new Placed { Go = go, Spec = spec, Rec = rec, Extra = extra };
        if (rec != null)
        {
            p.Active = rec.Active;
            p.Channel = rec.Channel;
            p.Text = rec.Text;
            if (rec.Extra != null && rec.Extra.Length >= 3)
            {
                // A trailing part of a triple is dropped: 7 floats give 2 points.
                p.Extra = new Vector3[rec.Extra.Length / 3];
                for (int i = 0; i < p.Extra.Length; i++)
                    p.Extra[i] = new Vector3(rec.Extra[i * 3], rec.Extra[i * 3 + 1], rec.Extra[i * 3 + 2]);
            }
        }
        return p;
    }

    // A couple of each catalog item, straight from its registered definition.
    internal static void DevGive()
    {
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (inventory == null) return;
        foreach (ItemSpec spec in Catalog.Items)
        {
            try
            {
                ItemInstance instance = Registry.GetItem<ItemDefinition>(spec.Id)?.GetDefaultInstance(2);
                if (instance != null && inventory.CanItemFitInInventory(instance, 1))
                    inventory.AddItemToInventory(instance);
            }
            catch { }
        }
        Kit.Log?.Msg("Dev: items given.");
    }

    private static void UpdateLooking(Camera cam, Player player)
    {
        if (!Aim(cam, UseReach, player, out RaycastHit hit)) return;
        Placed p = FindPlaced(hit.collider);
        if (p == null) return;

        string what = null;
        // A use handler returning false, or having none, falls back to the pick-up hint.
        if (!Kit.Use.TryGetValue(p.Spec.Id, out Kit.UseHandler use) || !use(p, hit, out what))
            what = "[Hold Right Click] Pick up " + p.Spec.Name;
        _hint = what;

        // Hold to carry, on anything this mod has put down, unless the kit says no.
        if (Kit.CanPickUp != null && !Kit.CanPickUp(p)) return;
        if (PickupHold.Held(p.Go)) PickUp(p);
    }

    // Back into the inventory, and out of the world.
    internal static void PickUp(Placed p)
    {
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        ItemDefinition def = Registry.GetItem<ItemDefinition>(p.Spec.Id);
        if (inventory == null || def == null) return;

        ItemInstance instance = def.GetDefaultInstance(1);
        // The item goes into the inventory before it leaves the world. A full inventory leaves it
        // where it is.
        if (!inventory.CanItemFitInInventory(instance, 1)) { _hint = "Your inventory is full"; return; }
        inventory.AddItemToInventory(instance);
        Remove(p);
    }

    internal static void Remove(Placed p)
    {
        Kit.RaiseRemoved(p);
        if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        Items.Remove(p);
        Version++;
    }

    internal static Placed FindPlaced(Collider col)
    {
        if (col == null) return null;
        string prefix = Kit.Prefix + "Placed_";
        // This walks up from the hit collider to the first ancestor carrying the placed prefix. If
        // that object is not in the list, the search stops there rather than climbing further.
        for (Transform t = col.transform; t != null; t = t.parent)
        {
            if (!t.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            foreach (Placed p in Items)
                if (p.Go != null && p.Go.transform == t) return p;
            break;
        }
        return null;
    }

    // ------------------------------------------------------------------ ghost

    private static GameObject _ghost;
    private static string _ghostId;
    private static Bounds _ghostLocalBounds;
    private static float _ghostLift;
    private static Bounds? _ghostFit;

    private static void CreateGhost(ItemSpec spec)
    {
        if (spec.Template == null) return;

        _ghost = UnityEngine.Object.Instantiate(spec.Template);
        _ghost.name = Kit.Prefix + "Ghost";
        _ghost.transform.SetParent(null, false);
        _ghostLocalBounds = LocalBounds(_ghost);
        _ghostLift = spec.FitLift;
        _ghostFit = spec.FitBounds;

        // No collider on the ghost, so the fit check never finds the ghost
        // itself and nothing can be aimed at as if it were really there.
        foreach (Collider c in _ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        // It's never there for real, so it's never let anywhere near the
        // navmesh.
        foreach (UnityEngine.AI.NavMeshObstacle o in _ghost.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true)) UnityEngine.Object.DestroyImmediate(o);
        // A ghost is never switched on: no lights, sound or cameras from the template.
        foreach (Light l in _ghost.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (AudioSource a in _ghost.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
        foreach (Camera c in _ghost.GetComponentsInChildren<Camera>(true)) c.enabled = false;
        // Layer 2 matches the ~4 mask, so the casts here never see the ghost.
        SetLayer(_ghost.transform, 2); // ignore raycasts

        _ghostId = spec.Id;
        _ghostShowingValid = false;
        ApplyGhostMaterial(true);

        // Off until there's somewhere it fits.
        _ghost.SetActive(false);
    }

    private static bool _ghostShowingValid;

    private static void ShowGhost(Vector3 pos, Quaternion rot, bool valid)
    {
        if (_ghost == null) return;

        _ghost.transform.SetPositionAndRotation(pos, rot);
        if (!_ghost.activeSelf) _ghost.SetActive(true);

        // Materials are swapped only when validity flips, not every frame.
        if (valid != _ghostShowingValid) ApplyGhostMaterial(valid);
    }

    // BuildManager keeps the game's ghost materials; a plain tint stands in
    // if it isn't there.
    private static void ApplyGhostMaterial(bool valid)
    {
        _ghostShowingValid = valid;

        Material mat = null;
        try
        {
            var build = NetworkSingleton<BuildManager>.Instance;
            if (build != null) mat = valid ? build.ghostMaterial_White : build.ghostMaterial_Red;
        }
        catch { }
        if (mat == null)
            mat = valid ? Models.Mat("ghost_ok", new Color(0.8f, 0.9f, 1f), 0f, 0.3f)
                        : Models.Mat("ghost_bad", new Color(1f, 0.3f, 0.3f), 0f, 0.3f);

        foreach (Renderer renderer in _ghost.GetComponentsInChildren<Renderer>(true))
        {
            // At least one slot is filled, so a renderer with no materials still shows the tint.
            int n = Mathf.Max(1, renderer.sharedMaterials.Length);
            Il2CppReferenceArray<Material> mats = new(n);
            for (int i = 0; i < n; i++) mats[i] = mat;
            renderer.sharedMaterials = mats;
        }
    }

    internal static void HideGhost()
    {
        if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
    }

    private static void DestroyGhost()
    {
        if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
        _ghost = null;
        _ghostId = null;
    }

    // --------------------------------------------------------------- helpers

    internal static bool Aim(Camera cam, float reach, Player player, out RaycastHit best)
    {
        best = default;
        Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(
            new Ray(cam.transform.position, cam.transform.forward), reach, ~4,
            QueryTriggerInteraction.Ignore);

        float nearest = float.MaxValue;
        bool found = false;
        // The ignored set is refreshed here, at most every 5 seconds. GroundY and Clear read the
        // set that this call last rebuilt.
        RefreshIgnored();

        // RaycastAll returns hits in no set order, so the nearest is picked here.
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            if (h.collider == null || h.collider.isTrigger) continue;
            if (Ignored.Contains(h.collider.GetInstanceID())) continue;

            Transform t = h.collider.transform;
            if (t.IsChildOf(player.transform)) continue;
            if (_ghost != null && t.IsChildOf(_ghost.transform)) continue;

            if (h.distance < nearest) { nearest = h.distance; best = h; found = true; }
        }
        return found;
    }

    // The grid basis of the nearest property: an owned one within a generous
    // distance first, then any property close by. Its first grid's transform
    // is used where it has one, the property's own otherwise.
    internal static void GridFrame(Vector3 point, out Vector3 origin, out float yaw)
    {
        origin = Vector3.zero;
        yaw = 0f;
        try
        {
            // An owned plot up to 25 m away wins over any plot within 6 m. With neither, the
            // origin stays at zero with a yaw of 0, which is the world's own grid.
            if (Nearest(Property.OwnedProperties, point, 25f, ref origin, ref yaw)) return;
            Nearest(Property.Properties, point, 6f, ref origin, ref yaw);
        }
        catch { }
    }

    // The plot the player owns nearest the point, within the given distance.
    internal static Property PropertyAt(Vector3 point, float within = 12f)
    {
        try
        {
            var list = Property.OwnedProperties;
            Property best = null;
            float nearest = within;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                Property prop = list[i];
                if (prop == null) continue;
                float d = DistanceToProperty(prop, point);
                if (d < nearest) { nearest = d; best = prop; }
            }
            return best;
        }
        catch { return null; }
    }

    private static bool Nearest(Il2CppSystem.Collections.Generic.List<Property> list, Vector3 point, float within, ref Vector3 origin, ref float yaw)
    {
        if (list == null) return false;
        float best = within;
        bool found = false;
        for (int i = 0; i < list.Count; i++)
        {
            Property prop = list[i];
            if (prop == null) continue;

            float d = DistanceToProperty(prop, point);
            // best starts at the limit, so only strictly closer plots replace it.
            if (d >= best) continue;

            best = d;
            Transform t = prop.transform;
            try
            {
                var grids = prop.Grids;
                if (grids != null && grids.Count > 0 && grids[0] != null) t = grids[0].transform;
            }
            catch { }
            origin = t.position;
            yaw = t.eulerAngles.y;
            found = true;
        }
        return found;
    }

    // How far a point is from the nearest of a plot's own bounds boxes, not
    // from its centre: some properties are several boxes far apart, with
    // their middle where no part of the plot is at all.
    private static float DistanceToProperty(Property prop, Vector3 p)
    {
        float d = float.MaxValue;
        try
        {
            var boxes = prop.propertyBoundsColliders;
            if (boxes != null)
                for (int i = 0; i < boxes.Length; i++)
                    if (boxes[i] != null) d = Mathf.Min(d, DistanceToBox(boxes[i], p));
        }
        catch { }

        if (d == float.MaxValue)
            d = Mathf.Max(0f, Vector3.Distance(prop.transform.position, p) - 15f);
        return d;
    }

    private static float DistanceToBox(BoxCollider box, Vector3 p)
    {
        Transform t = box.transform;
        // The point is clamped inside the box in the box's own space, then measured back in world
        // space, so scale and rotation count. A point inside the box gives 0.
        Vector3 local = t.InverseTransformPoint(p) - box.center;
        Vector3 half = box.size * 0.5f;
        Vector3 clamped = new(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
        return Vector3.Distance(p, t.TransformPoint(clamped + box.center));
    }

    // The height of the floor under a point, looking down from a little above
    // it; the fallback if nothing floor-like is found.
    private static float GroundY(Vector3 snapped, float fallback, Player player)
    {
        Il2CppStructArray<RaycastHit> down = Physics.RaycastAll(
            new Ray(snapped + Vector3.up * 1.2f, Vector3.down), 3f, ~4, QueryTriggerInteraction.Ignore);
        // The nearest floor-like surface, not the highest point of any
        // upward surface.
        float nearest = float.MaxValue;
        float topY = fallback;
        for (int i = 0; i < down.Length; i++)
        {
            RaycastHit h = down[i];
            if (h.collider == null || Ignored.Contains(h.collider.GetInstanceID())) continue;
            if (h.collider.transform.IsChildOf(player.transform)) continue;
            if (_ghost != null && h.collider.transform.IsChildOf(_ghost.transform)) continue;
            if (h.normal.y < 0.75f) continue;   // a wall or a slope, not a floor
            if (h.distance < nearest) { nearest = h.distance; topY = h.point.y; }
        }
        return topY;
    }

    private static bool Fits(Vector3 pos, Quaternion rot, Collider ground, Player player, bool close = false)
    {
        // Measured off the model itself, unless the item gives its own box.
        Bounds b = _ghostFit ?? _ghostLocalBounds;
        float lift = _ghostLift;

        // An item with a lift only needs the space above the ground around
        // it cleared, so the floor under it is left out of the check.
        if (lift > 0f)
        {
            // The highest floor found across the footprint, not only under its centre.
            float groundY = pos.y;
            // A 3x3 grid of probes covers the footprint, inset 0.15 from each edge: i % 3 and i /
            // 3 each give -1, 0 or 1. With extents.x of 0.5 the probes sit at -0.35, 0 and +0.35
            // across. Each ray starts 2.0 m above pos (0.8 here plus GroundY's 1.2) and reaches
            // 1.0 m below it.
            for (int i = 0; i < 9; i++)
            {
                float dx = ((i % 3) - 1) * Mathf.Max(0f, b.extents.x - 0.15f);
                float dz = ((i / 3) - 1) * Mathf.Max(0f, b.extents.z - 0.15f);
                Vector3 probe = pos + rot * new Vector3(b.center.x + dx, 0f, b.center.z + dz);
                groundY = Mathf.Max(groundY, GroundY(probe + Vector3.up * 0.8f, pos.y, player));
            }

            // A floor more than 1.2 m above the aimed point means the hit went through a gap, so
            // the spot is refused rather than lifted. Otherwise the lift clears the highest floor
            // found by 0.3 m.
            if (groundY - pos.y > 1.2f) return false;   // over an opening, not a floor
            lift = Mathf.Max(lift, groundY - pos.y + 0.3f);
        }

        // The box runs from lift + 0.12 above the model's base to its top: the centre rises by
        // 0.06 + lift/2 while the half height shrinks by as much. With a 1 m tall model and a lift
        // of 0.2 the check covers 0.32 m to 1 m. The clamp keeps at least 0.3 m of height in the
        // box however large the lift gets.
        lift = Mathf.Clamp(lift, 0f, Mathf.Max(0f, b.size.y - 0.3f));
        // Left Alt shrinks the footprint to 60% before the 0.06 margin comes off. With extents.x
        // of 0.5 the half width is 0.44 normally and 0.24 when close. The 0.02 floor keeps the box
        // from ever being empty.
        float footprint = close ? 0.6f : 1f;
        Vector3 half = new(Mathf.Max(0.02f, b.extents.x * footprint - 0.06f), Mathf.Max(0.02f, b.extents.y - 0.06f - lift * 0.5f), Mathf.Max(0.02f, b.extents.z * footprint - 0.06f));
        Vector3 center = pos + rot * (b.center + new Vector3(0, 0.06f + lift * 0.5f, 0));

        return Clear(center, half, rot, ground, player);
    }

    private static bool FitsWall(Vector3 pos, Quaternion rot, Collider wall, Player player, bool close = false)
    {
        // The body forward of the mounting point has to be clear; the wall
        // it hangs on is not a reason to refuse it.
        Bounds b = _ghostLocalBounds;
        float footprint = close ? 0.6f : 1f;
        Vector3 half = new(
            Mathf.Max(0.02f, b.extents.x * footprint - 0.04f),
            Mathf.Max(0.02f, b.extents.y * footprint - 0.04f),
            Mathf.Max(0.02f, b.extents.z - 0.04f));   // right up against the wall, not over it

        return Clear(pos + rot * (b.center + Vector3.forward * 0.03f), half, rot, wall, player);
    }

    private static bool Clear(Vector3 center, Vector3 half, Quaternion rot, Collider surface, Player player)
    {
        // ~4 leaves out layer 2, the layer the ghost is put on, in every cast and overlap here.
        Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(center, half, rot, ~4, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i];
            // The hit surface itself is skipped, since a floor item rests on it and a wall item
            // hangs on it.
            if (c == null || c == surface || c.isTrigger) continue;
            if (Ignored.Contains(c.GetInstanceID())) continue;
            if (c.transform.IsChildOf(player.transform)) continue;
            if (c.GetIl2CppType().Name == "TerrainCollider") continue;
            // A player or an NPC standing where it would go never blocks it.
            try { if (c.GetComponentInParent<Player>() != null || c.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue; }
            catch { }

            // This is written only on a refusal, so it keeps the last blocker even after later
            // checks pass. It is read only right after Fits returns false.
            LastBlocker = c.name;
            if (FortifyApi.DevKeys && Time.unscaledTime - _blockedLogAt > 2f)
            { _blockedLogAt = Time.unscaledTime; Kit.Log?.Msg("Dev: no room, " + c.name + " is in the way."); }
            return false;
        }
        return true;
    }

    internal static string LastBlocker;
    /// <summary>
    /// Starting far in the past lets the very first refusal log at once. Later ones log at most
    /// every 2 seconds.
    /// </summary>
    private static float _blockedLogAt = -100f;

    // The boxes property bounds are made of are enormous, so anything inside
    // one of those would otherwise block placement the same as a wall does.
    // Rebuilt every few seconds rather than every frame.
    private static readonly HashSet<int> Ignored = new();
    private static float _ignoredRefreshAt;
    internal static bool IsPropertyBounds(Collider c) => c != null && Ignored.Contains(c.GetInstanceID());

    private static void RefreshIgnored()
    {
        if (Time.unscaledTime < _ignoredRefreshAt) return;
        _ignoredRefreshAt = Time.unscaledTime + 5f;
        Ignored.Clear();
        try
        {
            var props = Property.Properties;
            for (int i = 0; props != null && i < props.Count; i++)
            {
                var boxes = props[i] != null ? props[i].propertyBoundsColliders : null;
                for (int j = 0; boxes != null && j < boxes.Length; j++)
                    if (boxes[j] != null) Ignored.Add(boxes[j].GetInstanceID());
            }
        }
        catch { }
    }

    // While a chat, a menu or anything else is open, a click is meant for
    // that and not for putting an item down.
    internal static bool UiBusy(Player player)
    {
        try
        {
            if (Kit.Busy != null && Kit.Busy()) return true;
            if (GameInput.IsTyping) return true;
            if (player.IsInVehicle || player.IsSleeping || player.IsArrested) return true;

            var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
            if (playerCamera != null && playerCamera.ActiveUIElementCount > 0) return true;
        }
        catch { }
        return false;
    }

    internal static Camera GetCamera()
    {
        try
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
            if (playerCamera != null && playerCamera.Camera != null) return playerCamera.Camera;
        }
        catch { }
        return Camera.main;
    }

    // The id of what the player is holding, if anything.
    internal static string EquippedId()
    {
        try { return PlayerSingleton<PlayerInventory>.Instance?.equippedSlot?.ItemInstance?.ID; }
        catch { return null; }
    }

    private static Bounds LocalBounds(GameObject go)
    {
        Matrix4x4 worldToLocal = go.transform.worldToLocalMatrix;
        bool any = false;
        // The first corner seeds the box, so the origin is never included by accident. With no
        // meshes the result is zero-sized at the origin.
        Bounds combined = new(Vector3.zero, Vector3.zero);

        foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;

            Bounds local = mf.sharedMesh.bounds;
            Matrix4x4 toLocal = worldToLocal * mr.transform.localToWorldMatrix;

            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                Vector3 p = toLocal.MultiplyPoint3x4(corner);

                if (!any) { combined = new Bounds(p, Vector3.zero); any = true; }
                else combined.Encapsulate(p);
            }
        }
        return combined;
    }

    internal static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    private static float[] F(Vector3 v) => new[] { v.x, v.y, v.z };

    /// <summary>
    /// Stored in x, y, z, w order, matching Q. Arrays too short load as zero or identity.
    /// </summary>
    private static float[] F(Quaternion q) => new[] { q.x, q.y, q.z, q.w };

    private static Vector3 V(float[] a)
    {
        if (a == null || a.Length < 3) return Vector3.zero;
        return new Vector3(a[0], a[1], a[2]);
    }

    private static Quaternion Q(float[] a)
    {
        if (a == null || a.Length < 4) return Quaternion.identity;
        return new Quaternion(a[0], a[1], a[2], a[3]);
    }
}
