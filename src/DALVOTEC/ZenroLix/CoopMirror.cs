using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppSteamworks;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.DevUtilities;

namespace DALVOTEC.ZenroLix
{
    /// <summary>
    /// Co-op: every kit piece you place shows up for everyone else in the lobby.
    ///
    /// Every so often your layout is written into a handful of lobby-member
    /// data keys, and everyone else reads it back and spawns a look-alike.
    /// Visuals only: nobody can pick up what isn't theirs.
    ///
    /// Payload: items separated by ~, each id;x,y,z(m);qx,qy,qz,qw;sx,sy,sz
    /// </summary>
    internal static class CoopMirror
    {
        /// <summary>
        /// e.g. a 7001-character payload goes into 3 keys, _0 to _2, the last holding 1 character.
        /// </summary>
        const int Chunk = 3500;              // lobby values max at 8192 bytes
        /// <summary>
        /// Keys past _23 are never written or read.
        /// </summary>
        const int MaxChunks = 24;            // 84 KB

        static string _published;            // payload last written
        static int _publishedChunks;         // how many keys it ran to: the ones it vacates get blanked
        static float _nextBuild, _nextView;

        /// <summary>
        /// Every key this mirror writes or reads starts with this, so a different Prefix means a
        /// separate set of keys.
        /// </summary>
        static string Key => "wk_" + (Kit.Prefix ?? "x");

        /// <summary>In a lobby with somebody else in it.</summary>
        static bool InLobby(out CSteamID lobby, out int members)
        {
            lobby = default;
            members = 0;
            try
            {
                var l = Singleton<Lobby>.Instance;
                if (l == null || !l.IsInLobby || l.LobbyID == 0) return false;
                lobby = new CSteamID { m_SteamID = l.LobbyID };
                members = SteamMatchmaking.GetNumLobbyMembers(lobby);
                // Being alone in a lobby counts as not being in one, so nothing is published or
                // shown.
                return members > 1;
            }
            catch { return false; }
        }

        /// <summary>Everyone's plants in the lobby show up for you.</summary>
        public static void Update()
        {
            if (!InLobby(out var lobby, out var members))
            {
                if (Views.Count > 0) Clear();
                _published = null;                // the next lobby must hear about us
                return;
            }

            float now = Time.unscaledTime;
            if (now >= _nextBuild)
            {
                // The layout is rebuilt every 1.5 s and written only when it changed; everyone
                // else's is read every second.
                _nextBuild = now + 1.5f;
                var payload = Build();
                if (payload != _published) Publish(lobby, payload);
            }
            if (now >= _nextView)
            {
                _nextView = now + 1f;
                Refresh(lobby, members);
            }
        }

        /// <summary>Scene changed: what was spawned went with it.</summary>
        public static void Reset()
        {
            Clear();
            _published = null; _publishedChunks = 0;  // the next lobby must hear about us
            // Zero makes both steps run on the next Update.
            _nextBuild = _nextView = 0;
        }

        // ---- build (mine) ---------------------------------------------------

        static string Build()
        {
            var sb = new StringBuilder();
            foreach (var p in Placement.All)
            {
                try
                {
                    // Ship plants sit under the ship and mean nothing to anyone else.
                    if (p == null || p.Go == null || p.Spec == null || p.OnShip || p.Spec.Template == null) continue;
                    // Hidden pieces aren't published.
                    if (!p.Go.activeInHierarchy) continue;
                    var t = p.Go.transform;
                    var pos = t.position;
                    var rot = t.rotation;
                    var s = t.lossyScale;

                    // Positions keep 2 decimals, rotation 4 and scale 3, e.g.
                    // "id;1.25,0,-3.5;0,0.7071,0,0.7071;1,1,1".
                    if (sb.Length > 0) sb.Append('~');
                    sb.Append(p.Spec.Id).Append(';');
                    Num(sb, pos.x); sb.Append(','); Num(sb, pos.y); sb.Append(','); Num(sb, pos.z); sb.Append(';');
                    Num(sb, rot.x, 4); sb.Append(','); Num(sb, rot.y, 4); sb.Append(','); Num(sb, rot.z, 4); sb.Append(','); Num(sb, rot.w, 4); sb.Append(';');
                    Num(sb, s.x, 3); sb.Append(','); Num(sb, s.y, 3); sb.Append(','); Num(sb, s.z, 3);
                }
                catch { /* one odd piece shouldn't cost the lot */ }
            }
            return sb.ToString();
        }

        static void Publish(CSteamID lobby, string payload)
        {
            try
            {
                // Rounds up: 3500 characters take 1 key and 3501 take 2. An empty layout writes no
                // chunks, only "0|0".
                int chunks = payload.Length == 0 ? 0 : Math.Min(MaxChunks, (payload.Length + Chunk - 1) / Chunk);
                for (int i = 0; i < chunks; i++)
                    SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_" + i,
                        payload.Substring(i * Chunk, Math.Min(Chunk, payload.Length - i * Chunk)));
                // Shorter than last time: blank what's left so nobody reads stale tail.
                for (int i = chunks; i < _publishedChunks; i++)
                    SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_" + i, "");
                // Written after the chunks and carrying the length they hold, so readers can check the
                // joined chunks against it.
                SteamMatchmaking.SetLobbyMemberData(lobby, Key + "_n",
                    chunks.ToString(CultureInfo.InvariantCulture) + "|" + Math.Min(payload.Length, chunks * Chunk).ToString(CultureInfo.InvariantCulture));
                _publishedChunks = chunks;
                // Set only once every write has gone through. A throw leaves it stale, so the next
                // build publishes again.
                _published = payload;                 // the rest of the lobby can now read it
            }
            catch { /* ignored: the next build tries again */ }
        }

        // ---- view (everyone else's) -----------------------------------------

        static readonly Dictionary<ulong, Shown> Views = new Dictionary<ulong, Shown>();

        static void Refresh(CSteamID lobby, int members)
        {
            ulong me = 0;
            try { me = SteamUser.GetSteamID().m_SteamID; } catch { /* not logged in: see everyone */ }

            var seen = new HashSet<ulong>();
            for (int i = 0; i < members; i++)
            {
                CSteamID mem;
                try { mem = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i); } catch { continue; }
                if (mem.m_SteamID == me || mem.m_SteamID == 0) continue;
                // Marked seen before any parsing, so a member with missing or half-written data
                // keeps what was last shown.
                seen.Add(mem.m_SteamID);

                string n = SteamMatchmaking.GetLobbyMemberData(lobby, mem, Key + "_n");
                if (string.IsNullOrEmpty(n)) continue;
                var np = n.Split('|');
                if (np.Length < 2) continue;
                if (!int.TryParse(np[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var chunks) || !int.TryParse(np[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)) continue;
                if (chunks < 0 || chunks > MaxChunks) continue;

                var sb = new StringBuilder();
                for (int j = 0; j < chunks; j++)
                    sb.Append(SteamMatchmaking.GetLobbyMemberData(lobby, mem, Key + "_" + j) ?? "");
                var payload = sb.ToString();
                if (payload.Length != total) continue;      // a lobby value mid-update, caught half-written

                if (Views.TryGetValue(mem.m_SteamID, out var shown))
                {
                    // An unchanged layout isn't respawned; any change rebuilds that member's
                    // pieces from scratch.
                    if (shown.Payload == payload) continue;
                    Destroy(shown);
                }
                // Stored even when empty, so a member who clears their layout leaves nothing
                // behind.
                shown = new Shown { Payload = payload };
                Views[mem.m_SteamID] = shown;
                Spawn(shown, payload);
            }

            // Gone since last look (left the lobby).
            var gone = new List<ulong>();
            // Members no longer in the lobby lose their copies. They are collected first because
            // Views can't change while it is being enumerated.
            foreach (var kv in Views) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var k in gone) { Destroy(Views[k]); Views.Remove(k); }
        }

        static void Spawn(Shown shown, string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;     // they took it down too
            foreach (var entry in payload.Split('~'))
            {
                try
                {
                    var f = entry.Split(';');
                    // An entry with fewer than four fields is skipped; missing or unparseable
                    // numbers read as 0.
                    if (f.Length < 4) continue;
                    var spec = Catalog.Get(f[0]);
                    if (spec == null || spec.Template == null) continue;   // id this build doesn't know

                    var go = UnityEngine.Object.Instantiate(spec.Template);
                    // The "Mirror_" in this name is what IsMirror looks for.
                    go.name = Kit.Prefix + "Mirror_" + spec.Id;
                    go.transform.SetParent(null, false);                   // at the scene root
                    go.transform.SetPositionAndRotation(Vec(f[1]), Rot(f[2]));
                    var scale = Vec(f[3]);
                    // A near-zero scale keeps the template's own scale instead.
                    if (scale.x > 0.001f && scale.y > 0.001f && scale.z > 0.001f) go.transform.localScale = scale;
                    go.SetActive(true);                                     // the template sits inactive
                    shown.Gos.Add(go);
                }
                catch { /* one bad entry shouldn't cost the rest */ }
            }
        }

        /// <summary>True if a hit belongs to a friend's plant (ignored, never picked up).</summary>
        internal static bool IsMirror(GameObject go)
        {
            // Walks up the parents, so a child collider of a copy counts too.
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if ((t.name ?? "").Contains("Mirror_")) return true;
            return false;
        }

        // ---- formatting -----------------------------------------------------

        static void Num(StringBuilder sb, float v, int dp = 2) => sb.Append(Math.Round(v, dp).ToString(CultureInfo.InvariantCulture));

        static Vector3 Vec(string s)
        {
            var p = s.Split(',');
            return new Vector3(Num(p, 0), Num(p, 1), Num(p, 2));
        }

        static Quaternion Rot(string s)
        {
            var p = s.Split(',');
            var q = new Quaternion(Num(p, 0), Num(p, 1), Num(p, 2), Num(p, 3));
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);   // sent rounded: normalise again
            // An all-zero rotation falls back to identity.
            return m > 0.0001f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>
        /// Invariant culture on both ends matters: a locale writing 1,5 would break the ',' split.
        /// </summary>
        static float Num(string[] a, int i) => i < a.Length && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;

        static void Destroy(Shown s)
        {
            foreach (var go in s.Gos) try { if (go != null) UnityEngine.Object.Destroy(go); } catch { /* already gone */ }
            s.Gos.Clear();
        }

        static void Clear()
        {
            foreach (var kv in Views) Destroy(kv.Value);
            Views.Clear();
        }

        sealed class Shown
        {
            public string Payload;
            public readonly List<GameObject> Gos = new List<GameObject>();
        }
    }
}
