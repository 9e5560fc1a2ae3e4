using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;
using UnityEngine;
using HoldTheFort;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Small key/value state shared through the Steam lobby. The host publishes its values
    /// as lobby data; guests read them. Guests send requests through their own member data,
    /// which the host collects and queues per key.
    /// </summary>
    internal static class Shared
    {
        /// <summary>
        /// Every published value is stored under this prefix plus the caller's key.
        /// </summary>
        private const string Prefix = "fyb_";
        private static readonly Dictionary<string, string>                            Local   = new Dictionary<string, string>();
        /// <summary>
        /// The last value successfully written per key. Only changed values are pushed again.
        /// </summary>
        private static readonly Dictionary<string, string>                            Sent    = new Dictionary<string, string>();
        private static readonly Dictionary<string, (string? Value, float At)>        Read    = new Dictionary<string, (string?, float)>();
        // Outbound request sequence per key.
        private static readonly Dictionary<string, int>                              MySeq   = new Dictionary<string, int>();
        // Last sequence seen, keyed by peer AND key.
        private static readonly Dictionary<string, int>                              SeenSeq = new Dictionary<string, int>();
        private static readonly Dictionary<string, List<string>>                     Inbox   = new Dictionary<string, List<string>>();
        private static readonly HashSet<string>                                      Watched = new HashSet<string>();

        private static float _nextFlush;

        /// In a lobby worth talking to: with another player, or as a guest.
        private static bool InLobby(out CSteamID lobby)
        {
            lobby = default;
            try
            {
                var lob = Singleton<Lobby>.Instance;
                // A LobbyID of zero means there is no lobby.
                if (lob == null || !lob.IsInLobby || lob.LobbyID == 0ul) return false;
                lobby = new CSteamID { m_SteamID = lob.LobbyID };
                // A host alone in its lobby has no one to talk to.
                return lob.PlayerCount > 1 || FortifyApi.IsGuest;
            }
            catch { return false; }
        }

        public static void Set(string key, string? value) { if (key != null) Local[key] = value ?? ""; }

        /// <summary>
        /// On the host, its own value. On a guest, the lobby's value, re-read at most every
        /// half second.
        /// </summary>
        public static string? Get(string key)
        {
            if (key == null) return null;
            // The host never reads lobby data for its own values.
            if (!FortifyApi.IsGuest) return Local.TryGetValue(key, out var own) ? own : null;
            // Misses are cached too, so an absent key is asked for at most every half second.
            if (Read.TryGetValue(key, out var cached) && Time.unscaledTime - cached.At < 0.5f)
                return cached.Value;
            string? v = null;
            try { if (InLobby(out var lob)) v = SteamMatchmaking.GetLobbyData(lob, Prefix + key); } catch { }
            // Empty lobby data is treated the same as unset.
            if (string.IsNullOrEmpty(v)) v = null;
            Read[key] = (v, Time.unscaledTime);
            return v;
        }

        /// <summary>
        /// On the host, queued directly. On a guest, written into our own member data as
        /// "seq|value" for the host to pick up.
        /// </summary>
        public static void Request(string key, string value)
        {
            if (key == null) return;
            if (!FortifyApi.IsGuest) { Queue(key, value); return; }
            try
            {
                if (!InLobby(out var lob)) return;
                // The first sequence for a key is random, from 2 to 1000, and then increases by
                // one. A fresh session is thus unlikely to repeat the number the host last saw,
                // which it would ignore.
                int seq = (MySeq.TryGetValue(key, out var last) ? last : UnityEngine.Random.Range(1, 1000)) + 1;
                MySeq[key] = seq;
                // Member data holds one request per key. If two requests are sent between host
                // polls, only the later one arrives.
                SteamMatchmaking.SetLobbyMemberData(lob, "fyb_rq_" + key, seq + "|" + value);
            }
            catch { }
        }

        /// <summary>Drain the queued requests for a key.</summary>
        public static List<string> Take(string key)
        {
            var got = new List<string>();
            // The list is emptied but kept, so the key stays watched.
            if (key != null && Inbox.TryGetValue(key, out var q)) { got.AddRange(q); q.Clear(); }
            return got;
        }

        private static void Queue(string key, string? value)
        {
            if (!Inbox.TryGetValue(key, out var q)) q = Inbox[key] = new List<string>();
            if (q.Count < 20) q.Add(value ?? ""); // bounded, so an inbox nobody drains cannot grow all session
        }

        /// <summary>
        /// Host only, every half second: publish changed values, then collect new requests
        /// from every other member. A peer's first value is only remembered, not queued.
        /// </summary>
        public static void Update()
        {
            if (FortifyApi.IsGuest || Time.unscaledTime < _nextFlush) return;
            _nextFlush = Time.unscaledTime + 0.5f;
            if (!InLobby(out var lobby)) return;

            try
            {
                foreach (var kv in Local)
                {
                    if (Sent.TryGetValue(kv.Key, out var prev) && prev == kv.Value) continue;
                    // Sent is updated only on a successful write, so a failed write is retried on
                    // the next flush.
                    if (SteamMatchmaking.SetLobbyData(lobby, Prefix + kv.Key, kv.Value)) Sent[kv.Key] = kv.Value;
                }

                // Watched only grows until Reset, and it contains only keys given an inbox.
                foreach (var key in Inbox.Keys) Watched.Add(key);

                int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
                ulong me = 0; try { me = SteamUser.GetSteamID().m_SteamID; } catch { }
                for (int i = 0; i < n; i++)
                {
                    var peer = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                    if (peer.m_SteamID == me) continue;
                    foreach (var key in Watched)
                    {
                        string raw = SteamMatchmaking.GetLobbyMemberData(lobby, peer, "fyb_rq_" + key);
                        if (string.IsNullOrEmpty(raw)) continue;
                        int bar = raw.IndexOf('|');
                        // A sequence must come before the first '|'. Everything after that bar is
                        // the value, and it may contain further bars.
                        if (bar <= 0 || !int.TryParse(raw.Substring(0, bar), out var seq)) continue;
                        string sk = peer.m_SteamID + "/" + key;
                        if (!SeenSeq.TryGetValue(sk, out var prior) || prior != seq)
                        {
                            // The first value seen from a peer may have been written before this
                            // session, so it is only recorded. For example, "5|x" seen first is
                            // stored, and a later "6|y" queues "y".
                            bool first = !SeenSeq.ContainsKey(sk);
                            SeenSeq[sk] = seq;
                            if (!first) Queue(key, raw.Substring(bar + 1));
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>Hook a key this mod will receive with. Listen BEFORE anyone can send.</summary>
        public static void Listen(string key)
        {
            // Requests are collected only for keys that have an inbox.
            if (key != null && !Inbox.ContainsKey(key)) Inbox[key] = new List<string>();
        }

        /// <summary>Forget everything — called on leaving a world, where all of it is stale.</summary>
        public static void Reset()
        {
            Local.Clear(); Sent.Clear(); Read.Clear(); Inbox.Clear(); SeenSeq.Clear(); Watched.Clear();
        }
    }
}
