/*
 * Sets a shop booth down outside the building whose name mentions Randy and runs its trade menu.
 * Schedule arms a timer, and Update places the booth once it passes. After that, Update shows a
 * hint within 3 units of the booth and opens the menu on E. While Open is set, Draw renders buy
 * and sell buttons, which call Buy and SellAll; those report back through a short-lived message.
 * The booth, the Open flag and the message are static state shared by these methods; Close and
 * Clear end the menu and the booth.
 */
using System;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Money;
using DALVOTEC.FybCommon;

namespace GoneFishing
{
    /// <summary>
    /// Randy's bait-and-rod stand: a booth set down a few paces out from his
    /// door, facing away from it. It sells rods and bait in tens and buys the
    /// catch, with E to trade.
    /// </summary>
    internal static class Stand
    {
        /// <summary>Where it ended up, for the log.</summary>
        public static string Where = "not placed";
        /// <summary>The shop menu is open.</summary>
        public static bool Open;
        /// <summary>Prompt line, set while the player stands at the stand.</summary>
        public static string Hint;

        /// <summary>
        /// The placed booth; null until Place succeeds, and again after Clear.
        /// </summary>
        static GameObject _go;
        /// <summary>
        /// Last line passed to Say; Draw shows it for 6 seconds after _msgAt.
        /// </summary>
        static string _msg;
        static float _msgAt;

        /// <summary>
        /// Time at which Update should place the booth; -1 means nothing is pending. It is reset
        /// before Place runs, so a failed placement waits for the next Schedule.
        /// </summary>
        static float _at = -1;

        /// <summary>Ask for the stand shortly; the building has to be loaded by then.</summary>
        public static void Schedule() { Clear(); _at = Time.unscaledTime + 6f; }

        /// <summary>
        /// Schedule calls this first, so rescheduling removes any earlier booth and pending timer.
        /// </summary>
        public static void Clear()
        {
            // Leaving the menu open as the stand goes would strand the player in it.
            if (Open) Close();
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;
            _at = -1;
        }

        public static void Update()
        {
            // Hint is cleared on every call, so it only holds on frames where the player is in
            // range.
            Hint = null;

            // Example: Schedule at t=10 sets _at=16, and the first Update at or after 16 places
            // the booth once.
            if (_go == null && _at > 0 && Time.unscaledTime >= _at)
            {
                _at = -1;
                try { Place(); }
                catch (Exception e) { Where = "failed: " + e.Message; DALVOTEC.ZenroLix.Kit.Log?.Warning($"Gone Fishing: the stand ({e.Message})."); }
            }
            if (_go == null) return;

            // While the menu is open, only Escape is checked; the range hint and E are not
            // handled.
            if (Open)
            {
                // Escape closes the menu.
                if (Keys.RawDown(KeyCode.Escape)) Close();
                return;
            }

            var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (p == null) return;
            // E only trades with you at the stand.
            if (Vector3.Distance(p.transform.position, _go.transform.position) < 3f)
            {
                Hint = "[E] Randy's Bait & Rods";
                if (FortifyApi.KeyDown(KeyCode.E))
                {
                    Open = true;
                    _msg = null;
                    FortifyApi.OpenMenu("gf_stand");
                }
            }
        }

        static void Close()
        {
            Open = false;
            FortifyApi.CloseMenu("gf_stand");
        }

        // ---- the build -----------------------------------------------------

        static void Place()
        {
            // Randy's building is the one whose name mentions him.
            NPCEnterableBuilding randy = null;
            // The search includes inactive objects and stops at the first match; a building whose
            // name getter throws is passed over.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>(true))
            {
                string n = null;
                try { n = b.BuildingName; } catch { /* not set yet */ }
                if (n != null && n.IndexOf("Randy", StringComparison.OrdinalIgnoreCase) >= 0) { randy = b; break; }
            }

            // Fallback spot and facing, used when no building name matches.
            Vector3 spot = new Vector3(-92f, 0f, -34f);
            Vector3 fwd = Vector3.forward;
            if (randy != null)
            {
                spot = randy.transform.position;
                // His first door: the stand goes out in front of it.
                var doors = randy.Doors;
                // Only the first door is used; if there is none, the spot is the building origin
                // with the default facing.
                var door = doors != null && doors.Length > 0 ? doors[0] : null;
                if (door != null)
                {
                    spot = door.transform.position;
                    // Outward: from the door to its access point, flat.
                    Vector3 @out = Vector3.zero;
                    // If reading the access point throws, @out stays zero and the fallback below
                    // applies.
                    try { if (door.AccessPoint != null) @out = door.AccessPoint.position - spot; }
                    catch { /* AP is optional */ }
                    @out.y = 0f;
                    // No usable access point: away from the building instead.
                    if (@out.sqrMagnitude < 0.04f)
                    {
                        // The 0.04 check is on squared length, so an access point under 0.2 units
                        // away, measured flat, counts as unusable.
                        @out = spot - randy.transform.position;
                        @out.y = 0f;
                    }
                    // 0.01 squared is 0.1 units; a door sitting on the building origin keeps the
                    // default forward.
                    if (@out.sqrMagnitude > 0.01f) fwd = @out.normalized;
                }
            }
            // The side axis, perpendicular to fwd on the ground; for fwd (0,0,1) this gives
            // (1,0,0).
            var right = Vector3.Cross(Vector3.up, fwd);

            // The ground: out from the door and off to one side, but only if
            // flat and clear; otherwise the first spot regardless.
            Vector3 at = Vector3.zero;
            bool found = false;
            // Tries all three distances on one side first, then the same three on the other side.
            foreach (float side in new[] { 1f, -1f })
            {
                foreach (float along in new[] { 2.6f, 3.4f, 4.2f })
                {
                    // Each candidate is 2.2 out from the door and 2.6, 3.4 or 4.2 to the side. The
                    // ray starts 6 up and reaches 12, so it finds ground from 6 above to 6 below
                    // the door.
                    var origin = spot + fwd * 2.2f + right * (along * side) + Vector3.up * 6f;
                    if (!Physics.Raycast(origin, Vector3.down, out var hit, 12f, -1, QueryTriggerInteraction.Ignore)) continue;
                    // A normal.y of 0.85 allows slopes up to about 32 degrees.
                    if (hit.normal.y <= 0.85f) continue;               // not flat ground
                    // The box is centred 1.2 up with half-extents 0.9 by 1.0 by 0.45. It spans 0.2
                    // to 2.2 above the hit, so flat ground under it doesn't count, and it is
                    // turned to face fwd.
                    if (Physics.CheckBox(hit.point + Vector3.up * 1.2f, new Vector3(0.9f, 1.0f, 0.45f),
                                         Quaternion.LookRotation(fwd), -1, QueryTriggerInteraction.Ignore))
                        continue;                                       // something is in the way
                    at = hit.point; found = true; break;
                }
                if (found) break;
            }
            if (!found)
            {
                // With no clear spot, the first candidate is used, dropped onto whatever the ray
                // hits; with no hit, it stays at door height.
                at = spot + fwd * 2.2f + right * 2.6f;
                if (Physics.Raycast(at + Vector3.up * 6f, Vector3.down, out var hit, 12f, -1, QueryTriggerInteraction.Ignore)) at = hit.point;
            }

            _go = FishModels.Load("GF_RandysStand", "GF_Stand.glb", null);
            _go.transform.position = at;
            // Turned to face fwd, which points from the door outward.
            _go.transform.rotation = Quaternion.LookRotation(fwd);

            // So the counter is solid.
            var col = _go.AddComponent<BoxCollider>();
            // The collider spans 1.6 wide, 0.6 deep and 1 high, sitting from the pivot upward.
            col.center = new Vector3(0f, 0.5f, 0f);
            col.size = new Vector3(1.6f, 1.0f, 0.6f);

            Where = $"{at:0.0} facing {fwd:0.00}"
                    + (randy != null ? "" : " (Randy's not found, fallback)");
            DALVOTEC.ZenroLix.Kit.Log?.Msg($"Gone Fishing: Randy's stand at {Where}.");
        }

        // ---- the menu -------------------------------------------------------

        static void Say(string s) { _msg = s; _msgAt = Time.unscaledTime; }

        /// <summary>
        /// Cash is checked first, then whether qty of the item fits. The item is added before the
        /// price is taken, and every failure path sets a message and returns false.
        /// </summary>
        static bool Buy(string id, int qty, float price, string what)
        {
            float cash = 0f;
            try { cash = Money.GetCashBalance(); } catch { /* no money system */ }
            // Example: a price of 150 with 149.5 in cash fails and shows "$150".
            if (cash < price) { Say($"You need ${price:0} in cash for {what}."); return false; }

            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                var instance = Registry.GetItem<ItemDefinition>(id)?.GetDefaultInstance(qty);
                if (inv == null || instance == null || !inv.CanItemFitInInventory(instance, qty))
                { Say("Your pockets are full."); return false; }
                inv.AddItemToInventory(instance);
                Money.ChangeCashBalance(-price, true, true);
                Say("Thanks! Tight lines.");
                return true;
            }
            catch (Exception e) { Say($"Couldn't sell you that ({e.Message})."); return false; }
        }

        /// <summary>How many fish you're carrying, and what Randy'll pay for them.</summary>
        static (int, float) CatchValue()
        {
            // Sums every catch id except the stash: count times value times FishPay, or 1 when
            // that is unset. Example: 3 fish of value 25 at FishPay 1.5 give (3, 112.5). An
            // exception returns whatever was summed before it.
            int n = 0; float v = 0f;
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                foreach (var c in FishCore.Catches)
                {
                    if (c.Id == "gf_stash") continue;             // the stash isn't sold here
                    uint a = inv.GetAmountOfItem(c.Id);
                    n += (int)a; v += a * c.Value * (FishCore.FishPay?.Value ?? 1f);
                }
            }
            catch { /* nothing to count */ }
            return (n, v);
        }

        /// <summary>
        /// The payout is computed before anything is removed; that figure is what gets paid.
        /// </summary>
        static void SellAll()
        {
            var (n, v) = CatchValue();
            if (n == 0) { Say("You haven't got any fish on you."); return; }
            try
            {
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                foreach (var c in FishCore.Catches)
                {
                    if (c.Id == "gf_stash") continue;
                    uint a = inv.GetAmountOfItem(c.Id);
                    // Each id's whole carried amount is removed.
                    if (a > 0) inv.RemoveAmountOfItem(c.Id, a);
                }
                Money.ChangeCashBalance(v, true, true);
                Say($"Randy paid ${v:0} for {n} catch{(n == 1 ? "" : "es")}.");
            }
            catch (Exception e) { Say($"Couldn't sell ({e.Message})."); }
        }

        public static void Draw()
        {
            if (!Open) return;
            // Example: a 1080-high screen gives scale 1, 720 is raised to 0.8 and 2160 is capped
            // at 2; the panel is 560 by 470 at that scale, centred.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2f);
            float w = 560 * scale, h = 470 * scale;
            var r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            Ui.Fill(r, new Color(0.06f, 0.16f, 0.24f, 0.96f));
            Ui.Frame(r, new Color(0.98f, 0.85f, 0.5f), 3 * scale);
            Ui.Text(new Rect(r.x, r.y + 14 * scale, w, 46 * scale), "RANDY'S BAIT & RODS",
                    Mathf.RoundToInt(30 * scale), new Color(0.98f, 0.85f, 0.5f), TextAnchor.MiddleCenter, true, true);
            Ui.Text(new Rect(r.x, r.y + 58 * scale, w, 30 * scale), "\"Fish off any dock. Big ones bite after dark.\"",
                    Mathf.RoundToInt(16 * scale), new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleCenter, false, true);

            // Falls back to 150 and 20 when the configuration entries are null.
            float rodPrice = FishCore.RodPrice?.Value ?? 150f;
            float baitPrice = FishCore.BaitPrice?.Value ?? 20f;
            float y = r.y + 104 * scale;
            float bw = w - 80 * scale, bh = 52 * scale;
            float bx = r.x + 40 * scale;

            if (Ui.Button(new Rect(bx, y, bw, bh), $"Fishing Rod  -  ${rodPrice:0}", true, false, Mathf.RoundToInt(19 * scale)))
                Buy(FishCore.RodId, 1, rodPrice, "a rod");
            y += bh + 12 * scale;
            if (Ui.Button(new Rect(bx, y, bw, bh), $"Bait x10  -  ${baitPrice:0}", true, false, Mathf.RoundToInt(19 * scale)))
                Buy(FishCore.BaitId, 10, baitPrice, "bait");
            y += bh + 12 * scale;
            // Recounted on every Draw, so the label follows the inventory; this button gets n > 0
            // where the buy buttons pass true.
            var (n, v) = CatchValue();
            if (Ui.Button(new Rect(bx, y, bw, bh), n > 0 ? $"Sell your catch ({n})  -  ${v:0}" : "Sell your catch",
                          n > 0, false, Mathf.RoundToInt(19 * scale)))
                SellAll();
            y += bh + 18 * scale;

            Ui.Text(new Rect(bx, y, bw, 40 * scale),
                "Mackerel $12   Sea Bass $25   Red Snapper $40   Salmon $60\nHalibut $90   Bluefin Tuna $200   Golden Carp $1,000",
                Mathf.RoundToInt(14 * scale), new Color(1f, 1f, 1f, 0.75f), TextAnchor.MiddleCenter, true, true);
            y += 52 * scale;
            // A message fades out of the panel 6 seconds after Say.
            if (_msg != null && Time.unscaledTime - _msgAt < 6f)
                Ui.Text(new Rect(bx, y, bw, 30 * scale), _msg,
                        Mathf.RoundToInt(17 * scale), new Color(0.6f, 1f, 0.6f), TextAnchor.MiddleCenter, true, true);

            // Anchored to the panel's bottom edge, so it holds its place whatever the rows above
            // it hold.
            if (Ui.Button(new Rect(r.x + w * 0.5f - 80 * scale, r.yMax - 58 * scale, 160 * scale, 42 * scale), "Close",
                          true, false, Mathf.RoundToInt(18 * scale)))
                Close();
        }
    }
}
