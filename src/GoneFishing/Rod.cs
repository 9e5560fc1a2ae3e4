using System;
using DALVOTEC.FybCommon;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using DALVOTEC.ZenroLix;

namespace GoneFishing;

// The rod in your hands: aim at open water, click to cast, wait for a bite,
// click to hook, then hold to reel while juggling the line's tension.
internal static class Rod
{
    private enum Phase { Idle, Casting, Waiting, Bite, Reeling, Landed }
    private static Phase _phase = Phase.Idle;
    private static readonly System.Random Rng = new();
    private static float _phaseStart, _biteAt, _slackSince, _surgeAt, _nibbleAt;
    private static float _tension, _progress;          // play-the-line state
    private static Vector3 _target, _from;
    private static Catch _fish;
    private static float _kg;
    private static Camera _cam;
    private static GameObject _view, _bobber, _line, _show;
    private static Transform _tip;
    private static bool _aimOk; private static Vector3 _aim;
    private static float _aimAt;                        // last raycast, throttled
    private static string _aimWhy;
    /// <summary>
    /// Starting far below any frame count keeps the rod from counting as held before Held has ever
    /// run.
    /// </summary>
    private static int _heldFrame = -10;                // Held() runs every frame while equipped
    public static int Casts, Landed, Lost;
    // Water level in world y, measured once and cleared again by Reset.
    public static float WaterY = float.NaN;
    public static string WaterWhy = "";
    public static string Best = "";

    /// <summary>
    /// Clears the session state; Casts, Landed, Lost, Best and the stash template are kept.
    /// </summary>
    public static void Reset()
    {
        _phase = Phase.Idle; WaterY = float.NaN;
        if (_bobber != null) UnityEngine.Object.Destroy(_bobber);
        if (_line != null) UnityEngine.Object.Destroy(_line);
        if (_show != null) UnityEngine.Object.Destroy(_show);
        if (_view != null) UnityEngine.Object.Destroy(_view);
        _view = _show = _line = _bobber = null; _tip = null;
    }

    // Finds the water level: the top of the game's water colliders, else the
    // highest big flat water surface, else a default.
    public static float Water()
    {
        // NaN means not measured yet; Reset sets it back so the next call measures again.
        if (!float.IsNaN(WaterY)) return WaterY;
        float found = float.NaN;
        try
        {
            // 1. The game's water colliders, topped with a little headroom.
            float fromCollider = -1000f;
            foreach (var wc in Resources.FindObjectsOfTypeAll<WaterCollider>())
            {
                // FindObjectsOfTypeAll also returns assets and prefabs that are in no scene; only
                // scene objects count.
                if (wc == null || !wc.gameObject.scene.IsValid()) continue;
                foreach (var c in wc.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    fromCollider = Mathf.Max(fromCollider, c.bounds.max.y + 0.65f);
                }
            }
            // -1000 means no collider top was seen; a result only counts if some collider top plus
            // headroom is above -100.
            if (fromCollider > -100f) { found = fromCollider; WaterWhy = "water collider"; }
        }
        catch { }
        if (float.IsNaN(found))
        {
            // 2. Failing that, the highest big flat surface whose material or
            //    object name says water or ocean.
            try
            {
                foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    if (mr == null || mr.sharedMaterial == null) continue;
                    string mat = mr.sharedMaterial.name + "/" + mr.name;
                    if (mat.IndexOf("water", StringComparison.OrdinalIgnoreCase) < 0
                        && mat.IndexOf("ocean", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Bounds b = mr.bounds;
                    if (b.size.x < 150f || b.size.z < 150f) continue;   // big flat surfaces only
                    if (b.size.y > 3f) continue;                        // waves/volumes/spray, not the surface
                    // Among matching surfaces the highest wins.
                    if (!float.IsNaN(found) && b.center.y <= found) continue;
                    found = b.center.y;
                    WaterWhy = "surface " + mr.name + " (" + mr.sharedMaterial.name + ")";
                }
            }
            catch { }
        }
        if (float.IsNaN(found)) { found = -4.6f; WaterWhy = "default"; }
        WaterY = found;
        Kit.Log?.Msg($"Gone Fishing: water level {WaterY:0.00} ({WaterWhy}).");
        return WaterY;
    }

    // Aim at water: cast a ray and intersect a plane at the water's surface level,
    // never the seabed, so you can fish anywhere.
    private static bool AimWater(Camera cam, out Vector3 p, out string why)
    {
        p = Vector3.zero; why = "Aim at open water to cast";
        float w = Water();
        Vector3 o = cam.transform.position, d = cam.transform.forward;
        // With the camera at or below the plane, the division below would give no landing spot in
        // front.
        if (o.y < w + 0.3f) { why = "You're too low to cast here"; return false; }
        // Level or upward aim would never reach the plane, so the ray is bent down. Level aim
        // (0,0,1) becomes y of about -0.243; from 2 m above the water it lands about 8 m out.
        if (d.y > -0.02f) d = (d + Vector3.down * 0.25f).normalized;
        float dist = (w - o.y) / d.y;
        p = o + d * dist;
        Vector3 f = p - o; f.y = 0;
        float h = f.magnitude;
        // Reach is capped at 26 m horizontally, with the spot put back on the water plane.
        if (h > 26f) { p = o + f.normalized * 26f; p.y = w; h = 26f; }
        if (h < 2.5f) { why = "Too close - aim a bit further out"; return false; }
        // The landing spot must have nothing solid at or above the water line,
        // and the way there must be clear.
        if (Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit rh, 40.4f, -1, QueryTriggerInteraction.Ignore)
            && rh.point.y > w - 0.3f)
        { why = "That's not open water"; return false; }
        // The segment starts 0.6 m out along the aim, hits within its first 0.5 m are not counted,
        // and it ends 0.4 m above the spot so the water plane itself does not block.
        if (Physics.Linecast(o + d * 0.6f, p + Vector3.up * 0.4f, out RaycastHit blk, -1, QueryTriggerInteraction.Ignore)
            && blk.distance > 0.5f)
        { why = "Something's in the way"; return false; }
        return true;
    }

    public static bool Held(ItemSpec s, Camera cam, Player pl, out string hint)
    {
        _heldFrame = Time.frameCount;
        _cam = cam; hint = null;
        switch (_phase)
        {
            case Phase.Idle:
                // Aim is re-tested at most 10 times a second on unscaled time; between tests the
                // last result is reused by the hint and by Update's cast.
                if (Time.unscaledTime >= _aimAt) { _aimAt = Time.unscaledTime + 0.1f; _aimOk = AimWater(cam, out _aim, out _aimWhy); }
                uint bait = BaitCount();
                hint = !_aimOk ? _aimWhy : (bait == 0 ? "No bait - Randy's stand at the docks sells it" : $"[Click] Cast    ({bait} bait)");
                break;
            case Phase.Casting: hint = null; break;
            case Phase.Waiting: hint = "Waiting for a bite...    [Click] Reel in"; break;
            case Phase.Bite: hint = "BITE! [Click] Hook it!"; break;
            case Phase.Reeling: hint = null; break;   // the tension bar is the readout
            case Phase.Landed: hint = null; break;      // the catch itself is the prize
        }
        // Always true.
        return true;
    }

    // Bait is an item in the real inventory, `gf_bait`.
    private static uint BaitCount()
    {
        try { return PlayerSingleton<PlayerInventory>.Instance?.GetAmountOfItem(FishCore.BaitId) ?? 0u; }
        catch { return 0; }
    }

    // Runs every frame; ends any fishing in progress once the rod is put away.
    public static void Update()
    {
        // The rod counts as held if Held ran this frame or the one before, so it still counts
        // whichever of the two runs first in a frame.
        bool rodHeld = _heldFrame >= Time.frameCount - 1 && _cam != null;
        if (!rodHeld)
        {
            // Putting the rod away ends any cast, wait or fight; only a fight gets a message. A
            // landed catch keeps its display timer running.
            if (_phase != Phase.Idle && _phase != Phase.Landed) End(_phase == Phase.Reeling ? "You put the rod away and the fish swam off." : null);
            if (_view != null && _view.activeSelf) _view.SetActive(false);
            if (_phase == Phase.Landed) UpdateLanded();
            return;
        }
        ShowView();

        bool click = false, hold = false;
        // If input can't be read, both stay false.
        try { click = GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick); hold = GameInput.GetButton(GameInput.ButtonCode.PrimaryClick); } catch { }
        // Fishing timers use scaled time, unlike the aim throttle.
        float now = Time.time;

        switch (_phase)
        {
            case Phase.Idle:
                if (click && _aimOk)
                {
                    uint bait = BaitCount();
                    if (bait == 0) { FortifyApi.Notify("Gone Fishing", "You're out of bait. Randy's stand at the docks sells it."); break; }
                    // Bait is taken before the cast; if removal fails the cast still goes ahead.
                    try { PlayerSingleton<PlayerInventory>.Instance.RemoveAmountOfItem(FishCore.BaitId, 1u); } catch { }
                    Casts++;
                    // The landing spot is jittered by up to 0.4 m on x and z.
                    _target = _aim + new Vector3((float)(Rng.NextDouble() - 0.5) * 0.8f, 0, (float)(Rng.NextDouble() - 0.5) * 0.8f);
                    _from = TipPos();
                    _phase = Phase.Casting; _phaseStart = now;
                    EnsureBobber();
                    FishSound.Play(FishSound.Whoosh, _cam.transform.position, 0.5f);
                }
                break;

            case Phase.Casting:
            {
                // The cast flies for 0.75 s.
                float a = Mathf.Clamp01((now - _phaseStart) / 0.75f);
                // Parabolic arc from the rod tip to the target.
                Vector3 p = Vector3.Lerp(_from, _target, a);
                // Peak height grows with distance: a 10 m cast rises 3 m above the straight line
                // at its midpoint.
                p.y += Mathf.Sin(a * Mathf.PI) * (1.5f + Vector3.Distance(_from, _target) * 0.15f);
                _bobber.transform.position = p;
                if (a >= 1f)
                {
                    _phase = Phase.Waiting; _phaseStart = now;
                    // A random wait for the bite, with a nibble halfway there.
                    float wait = 4f + (float)Rng.NextDouble() * 10f;
                    _biteAt = now + wait;
                    _nibbleAt = now + wait * 0.5f;
                    FishSound.Play(FishSound.Splash, _target, 0.6f);
                }
                break;
            }

            case Phase.Waiting:
            {
                Vector3 bob = _target + Vector3.up * (0.02f + Mathf.Sin(now * 2.1f) * 0.025f);
                // The nibble dips the bobber 6 cm for a quarter second.
                if (_nibbleAt > 0 && now >= _nibbleAt && now < _nibbleAt + 0.25f) bob.y -= 0.06f;
                _bobber.transform.position = bob;
                // Reeling in early spends the bait but is not counted as lost.
                if (click) { End("You reeled in. The bait's gone."); break; }
                if (now >= _biteAt)
                {
                    _fish = Pick();
                    // The power skews weight toward MinKg: a roll of 0.5 gives about 29% of the
                    // way to MaxKg.
                    _kg = Mathf.Lerp(_fish.MinKg, _fish.MaxKg, Mathf.Pow((float)Rng.NextDouble(), 1.8f));
                    _phase = Phase.Bite; _phaseStart = now;
                    FishSound.Play(FishSound.Splash, _target, 0.9f);
                }
                break;
            }

            case Phase.Bite:
                _bobber.transform.position = _target + Vector3.down * (0.12f + Mathf.Abs(Mathf.Sin(now * 14f)) * 0.06f);
                // The player has 1.4 s to hook. _devHook is cleared so it hooks only one bite.
                if (click || _devHook)
                {
                    _devHook = false;
                    _phase = Phase.Reeling; _phaseStart = now;
                    // Tension starts inside the safe band, and the first surge comes 0.8 s in.
                    _tension = 0.35f; _progress = 0f;
                    _slackSince = -1f;
                    _surgeAt = now + 0.8f;
                }
                else if (now - _phaseStart > 1.4f) { Lost++; End("Too slow - it stole the bait."); }
                break;

            case Phase.Reeling:
                Reel(hold, now);
                break;

            case Phase.Landed:
                UpdateLanded();
                break;
        }
        UpdateLine();
    }

    // Reeling is tension management: hold the mouse to wind in, let go to ease off.
    // Too much tension and the line snaps; too slack for too long, it unhooks itself.
    private static void Reel(bool hold, float now)
    {
        // dt is capped at 0.1 s so a long frame cannot jump tension past snapping in one step.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        // Heavier fish of a kind fight harder.
        float fight = _fish.Fight * Mathf.Lerp(0.8f, 1.15f, Mathf.InverseLerp(_fish.MinKg, _fish.MaxKg, _kg));
        if (hold)
        {
            _tension += dt * (0.26f + fight * 0.36f);
            // Winding in the safe band gains line faster; harder fighters give less.
            bool pacing = _tension > 0.25f && _tension < 0.82f;
            // Lerp clamps fight to 0..1. At fight 0.5, reeling in the band gains about 0.19 per
            // second, landing in just over 5 s.
            _progress += dt * (pacing ? 0.22f : 0.08f) * Mathf.Lerp(1.2f, 0.55f, fight);
            if (Time.frameCount % 9 == 0) FishSound.Play(FishSound.Click, _cam.transform.position, 0.25f);
        }
        else _tension -= dt * 0.6f;
        // Now and then the fish surges, spiking the tension and taking back a little line.
        if (now >= _surgeAt)
        {
            // Surges come every 1.6 s at fight 0 down to 0.6 s at fight 1, each interval varied by
            // 0.7x to 1.3x.
            _surgeAt = now + Mathf.Lerp(1.6f, 0.6f, fight) * (0.7f + (float)Rng.NextDouble() * 0.6f);
            _tension += 0.08f + fight * 0.22f * (float)Rng.NextDouble();
            _progress = Mathf.Max(0f, _progress - fight * 0.05f);
            FishSound.Play(FishSound.Splash, _bobber.transform.position, 0.35f);
        }
        // Clamping first means any overshoot reads exactly 1 and snaps.
        _tension = Mathf.Clamp01(_tension);

        if (_tension >= 1f) { Lost++; FishSound.Play(FishSound.Snap, _cam.transform.position, 0.8f); End($"SNAP! The line broke and the {(_fish.Junk ? "catch" : _fish.Name)} got away."); return; }
        // Below 0.04 for more than 1.8 s the fish is lost; -1 marks not slack.
        if (_tension <= 0.04f)
        {
            if (_slackSince < 0) _slackSince = now;
            else if (now - _slackSince > 1.8f) { Lost++; End("The line went slack and it slipped off the hook."); return; }
        }
        else _slackSince = -1f;

        // The fish is drawn in from the cast spot towards a point just out from you.
        Vector3 cp = _cam.transform.position; cp.y = Water();
        // Horizontal direction from the player to the cast spot; the fish ends 2 m out along it.
        Vector3 away = new Vector3(_target.x - cp.x, 0, _target.z - cp.z).normalized;
        Vector3 start = cp + away * 2f;
        // It fights just under the surface, working sideways.
        Vector3 pos = Vector3.Lerp(_target, start, _progress) + Vector3.down * 0.08f;
        pos += new Vector3(Mathf.Sin(now * 5f), 0, Mathf.Cos(now * 4f)) * 0.15f * fight;
        _bobber.transform.position = pos;
        // Progress reaching 1 lands the fish; Reeled forces this.
        if (_progress >= 1f) Land();
    }

    // Picks a catch by weighted odds.
    private static Catch Pick()
    {
        float total = 0;
        bool night = false;
        try
        {
            int t = S1API.GameTime.TimeManager.CurrentTime;   // 24h clock, as hhmm
            // Night is 20:00 to 04:59. If the clock can't be read, it counts as day.
            night = t >= 2000 || t < 500;
        }
        catch { }
        foreach (var c in FishCore.Catches) total += Weight(c, night);
        float r = (float)Rng.NextDouble() * total;
        // Walks the catches subtracting weights until the roll is used up; the first catch is the
        // fallback if rounding leaves some over.
        foreach (var c in FishCore.Catches) { r -= Weight(c, night); if (r <= 0) return c; }
        return FishCore.Catches[0];
    }

    // The night bias: the big valuable fish come out when the moon is up.
    private static float Weight(Catch c, bool night)
    {
        // Catches worth 90 or more that aren't junk are 1.8x as likely at night.
        float big = night && c.Value >= 90 && !c.Junk ? 1.8f : 1f;
        return c.Weight * big;
    }

    private static void Land()
    {
        Landed++;
        _phase = Phase.Landed; _phaseStart = Time.time;
        if (_bobber != null) _bobber.SetActive(false);
        FishSound.Play(FishSound.Splash, _cam.transform.position + _cam.transform.forward, 0.7f);
        if (_fish.Id == "gf_stash")
        {
            // The stash pays out in cash.
            int v = 250 + Rng.Next(66) * 10;   // $250-$900
            try { S1API.Money.Money.ChangeCashBalance(v, true, true); } catch { }
            FortifyApi.Notify("Gone Fishing", $"You hauled up a Lost Stash! ${v} in soggy bills inside.");
        }
        else
        {
            bool gave = Give(_fish.Id);
            string what = _fish.Junk ? "an Old Boot. Better luck next cast."
                : $"a {_kg:0.0} kg {_fish.Name}! (Randy pays ${_fish.Value * (FishCore.FishPay?.Value ?? 1f):0})";
            FortifyApi.Notify("Gone Fishing", "You caught " + what + (gave ? "" : " No room in your pockets, so you let it go."));
            // The first real catch always becomes Best; after that only catches worth 200 or more
            // replace it. A fish let go still counts.
            if (!_fish.Junk && (Best == "" || _fish.Value >= 200))
                Best = $"{_kg:0.0} kg {_fish.Name}";
        }
        ShowCatch();
    }

    private static bool Give(string id)
    {
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var def = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(id);
            if (inv == null || def == null) return false;
            var inst = def.GetDefaultInstance(1);
            // If it won't fit, nothing is added and the catch is let go, though it still counts as
            // landed.
            if (inst == null || !inv.CanItemFitInInventory(inst, 1)) return false;
            inv.AddItemToInventory(inst);
            return true;
        }
        catch (Exception e) { Kit.Log?.Warning("Gone Fishing: giving the catch (" + e.Message + ")."); return false; }
    }

    // The catch is brought up in front of the camera for a moment.
    private static void ShowCatch()
    {
        if (_show != null) UnityEngine.Object.Destroy(_show);
        var spec = _fish.Id == "gf_stash" ? null : Catalog.Get(_fish.Id);
        // The stash has a model of its own.
        var tpl = _fish.Id == "gf_stash" ? Stash() : spec?.Template;
        if (tpl == null || _cam == null) return;
        _show = FishModels.Plain(tpl, "GF_Catch");
        _show.transform.SetParent(_cam.transform, false);
        var b = FishModels.LocalBounds(_show);
        float big = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // Sized to the hand.
        float s = Mathf.Clamp(0.55f / Mathf.Max(0.05f, big), 0.3f, 1.6f);
        _show.transform.localScale = Vector3.one * s;
        _show.transform.localRotation = Quaternion.Euler(0f, 90f, 10f);
        _show.transform.localPosition = new Vector3(0f, -0.08f, 0.7f) - (_show.transform.localRotation * (b.center * s));
    }

    private static GameObject _stashTpl;
    private static GameObject Stash()
    {
        // Loaded once, kept inactive and kept across scene loads.
        if (_stashTpl == null)
        {
            _stashTpl = FishModels.Load("gf_StashTpl", "GF_Stash.glb");
            _stashTpl.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_stashTpl);
        }
        return _stashTpl;
    }

    // The catch wobbles in view for a moment, then the rod is ready again.
    private static void UpdateLanded()
    {
        if (_show != null) _show.transform.localRotation = Quaternion.Euler(0f, 90f + Mathf.Sin(Time.time * 3f) * 12f, 10f + Mathf.Sin(Time.time * 9f) * 4f);
        // The catch stays in view for 2.6 s.
        if (Time.time - _phaseStart > 2.6f)
        {
            if (_show != null) UnityEngine.Object.Destroy(_show);
            _show = null;
            _phase = Phase.Idle;
        }
    }

    private static void End(string msg)
    {
        // End does not count a loss; callers that lose a fish add to Lost themselves.
        _phase = Phase.Idle;
        if (_bobber != null) _bobber.SetActive(false);
        if (_line != null) _line.SetActive(false);
        if (!string.IsNullOrEmpty(msg)) FortifyApi.Notify("Gone Fishing", msg);

    }

    // ---------------- the rod's view (first-person, attached to the camera) -----------
    private static void ShowView()
    {
        // Rebuilt when the camera changes, since the view must be the current camera's child.
        if (_view == null || _view.transform.parent != _cam.transform)
        {
            if (_view != null) UnityEngine.Object.Destroy(_view);
            var spec = Catalog.Get(FishCore.RodId);
            if (spec?.Template == null) return;
            _view = FishModels.Plain(spec.Template, "GF_RodView");
            // The far end of the model's longest axis is the tip; it is pointed
            // forward and up, off to one side of the view.
            var b=FishModels.LocalBounds(_view);
            // The longest local axis of the bounds; ties favour x, then y.
            var ax=b.size.x>=b.size.y&&b.size.x>=b.size.z?Vector3.right:b.size.y>=b.size.z?Vector3.up:Vector3.forward;
            float px=Vector3.Dot(b.max,ax),nx=Vector3.Dot(b.min,ax);
            var grip=Mathf.Abs(px)>=Mathf.Abs(nx)?ax:-ax;
            // The end of that axis farthest from the model origin, centred on the other two axes.
            var c=Vector3.Scale(b.center,Vector3.one-ax)+grip*Mathf.Max(Mathf.Abs(px),Mathf.Abs(nx));
            var tipgo=new GameObject("GF_Tip");
            tipgo.transform.SetParent(_view.transform,false); tipgo.transform.localPosition=c; _tip=tipgo.transform;
            _view.transform.SetParent(_cam.transform, false);
            // That end is turned to point forward, up and slightly right.
            _view.transform.localRotation=Quaternion.FromToRotation(grip, new Vector3(0.08f,0.55f,1f).normalized);
            _view.transform.localPosition = new Vector3(0.28f, -0.32f, 0.35f);
        }
        if (!_view.activeSelf) _view.SetActive(true);

        // The rod shakes while fighting a fish, harder as the tension rises.
        if (_phase == Phase.Reeling)
            _view.transform.localPosition = new Vector3(0.28f, -0.32f, 0.35f)
                + new Vector3(Mathf.Sin(Time.time * 17f), Mathf.Sin(Time.time * 13f), 0f) * 0.006f * (1f + _tension * 2f);
    }

    /// <summary>
    /// With no tip, the line starts 1.5 m in front of the camera.
    /// </summary>
    private static Vector3 TipPos()=>_tip!=null?_tip.position:_cam.transform.position+_cam.transform.forward*1.5f;

    private static void EnsureBobber()
    {
        if (_bobber == null)
        {
            _bobber = FishModels.Load("GF_BobberLive", "GF_Bobber.glb");
            // The bobber casts no shadow.
            foreach (var r in _bobber.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _bobber.transform.localScale = Vector3.one * 1.6f;
        }
        _bobber.SetActive(true);
        if (_line == null)
        {
            _line = FortifyApi.Part(null, PrimitiveType.Cylinder, Vector3.zero, Vector3.one, FortifyApi.Mat("gf_line", new Color(0.85f, 0.88f, 0.9f), 0, 0.6f), null, false, "GF_Line");
            _line.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        _line.SetActive(true);
    }

    // A real line: from the tip down to the bobber.
    private static void UpdateLine()
    {
        if (_line == null || _bobber == null) return;
        bool show = (_phase == Phase.Casting || _phase == Phase.Waiting || _phase == Phase.Bite || _phase == Phase.Reeling) && _bobber.activeSelf;
        if (_line.activeSelf != show) _line.SetActive(show);
        if (!show) return;
        Vector3 a = TipPos(), b = _bobber.transform.position + Vector3.up * 0.06f;
        Vector3 d = b - a; float len = d.magnitude;
        // Coincident ends give no direction to rotate to, so the line is left as it was.
        if (len < 0.01f) return;
        _line.transform.position = (a + b) * 0.5f;
        // The cylinder's long axis is local up, so up is turned onto the tip-to-bobber direction.
        _line.transform.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
        float w = _phase == Phase.Reeling ? 0.005f : 0.0035f;
        // Unity's built-in cylinder is 2 units tall along its Y axis, so a Y scale of half the
        // length spans exactly tip to bobber.
        _line.transform.localScale = new Vector3(w, len * 0.5f, w);
    }

    // ---------------- the tension readout while you're actually reeling ---------------
    public static void Draw()
    {
        if (_phase != Phase.Reeling) return;
        // UI scales with screen height against 1080, clamped to 0.8x to 2x.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2f);
        float w = 520 * s, h = 26 * s;
        float x = (Screen.width - w) * 0.5f, y = Screen.height * 0.6f;
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x - 12 * s, y - 52 * s, w + 24 * s, 120 * s), new Color(0, 0, 0, 0.6f));
        DALVOTEC.FybCommon.Ui.Text(new Rect(x, y - 50 * s, w, 36 * s), "Hold the mouse to reel - keep the line in the green", Mathf.RoundToInt(18 * s), Color.white, TextAnchor.MiddleCenter, true, true);
        // tension bar: green band is the safe zone
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x, y, w, h), new Color(0.6f, 0.12f, 0.1f));
        // Green band from 0.25 to 0.82 of the bar, the same band Reel uses for faster progress.
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x + w * 0.25f, y, w * 0.57f, h), new Color(0.15f, 0.55f, 0.2f));
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x + w * Mathf.Clamp01(_tension) - 3 * s, y - 6 * s, 6 * s, h + 12 * s), Color.white);
        DALVOTEC.FybCommon.Ui.Text(new Rect(x - 70 * s, y, 66 * s, h), "slack", Mathf.RoundToInt(14 * s), new Color(1, 1, 1, 0.7f), TextAnchor.MiddleRight, true, true);
        DALVOTEC.FybCommon.Ui.Text(new Rect(x + w + 6 * s, y, 70 * s, h), "snap!", Mathf.RoundToInt(14 * s), new Color(1, 0.6f, 0.6f), TextAnchor.MiddleLeft, true, true);
        // fish progress bar below
        float py = y + h + 14 * s;
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x, py, w, 12 * s), new Color(0.2f, 0.2f, 0.22f));
        DALVOTEC.FybCommon.Ui.Fill(new Rect(x, py, w * Mathf.Clamp01(_progress), 12 * s), new Color(0.35f, 0.65f, 1f));
    }

    public static string State() => $"{_phase}, water {Water():0.00} ({WaterWhy}), casts {Casts}, landed {Landed}, lost {Lost}, aim {_aimOk} {_aimWhy}, best {Best}";

    public static string Reeled()
    {
        if (_phase != Phase.Reeling) return "not reeling (" + _phase + ")";
        _progress = 1f; _tension = 0.5f; return "reeled in";
    }
    // Hook makes a fish bite now and hooks it without a click.
    private static bool _devHook;
    public static string Hook()
    {
        if (_phase != Phase.Waiting) return "not waiting (" + _phase + ")";
        // The next Update moves to Bite, and the one after hooks without a click.
        _biteAt = Time.time; _devHook = true; return "hooking";
    }
    // Bite skips the wait for a bite; the hook still takes a deliberate click.
    public static string Bite()
    {
        if (_phase != Phase.Waiting) return "not waiting (" + _phase + ")";
        _biteAt = Time.time; return "biting";
    }

}
