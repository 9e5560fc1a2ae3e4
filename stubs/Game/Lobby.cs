// Stand-in for the game's co-op (Steam lobby, FishNet roles): one JSON file that several processes share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;
using UnityEngine;

namespace Il2CppSteamworks
{
    public partial struct CSteamID
    {
        public ulong m_SteamID;
    }

    /// <summary>
    /// The lobby file: {members:[ids], data:{}, memberData:{id:{k:v}}}. Re-read on every call and written
    /// whole on every change, under an exclusive lock. The first member is the lobby's owner.
    /// </summary>
    internal static class LobbyFile
    {
        internal sealed class Doc
        {
            public List<ulong> members { get; set; } = new();
            public Dictionary<string, string> data { get; set; } = new();
            public Dictionary<string, Dictionary<string, string>> memberData { get; set; } = new();
        }

        internal static string Path;   // null: in no lobby
        internal static ulong Me, Id;

        internal static T Use<T>(Func<Doc, T> f, bool write)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var fs = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    Doc d = null;
                    try { if (fs.Length > 0) d = JsonSerializer.Deserialize<Doc>(fs); } catch (JsonException) { }
                    d ??= new Doc();
                    T r = f(d);
                    if (write) { fs.SetLength(0); fs.Position = 0; JsonSerializer.Serialize(fs, d); }
                    return r;
                }
                catch (IOException) when (tries < 500) { Thread.Sleep(4); }
            }
        }

        internal static bool Here(CSteamID lobby) => Path != null && lobby.m_SteamID == Id;
        internal static ulong Owner() => Path == null ? 0 : Use(d => d.members.FirstOrDefault(), false);
    }

    public static partial class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID { m_SteamID = LobbyFile.Me };
    }

    public static partial class SteamMatchmaking
    {
        public static int GetNumLobbyMembers(CSteamID lobby)
            => LobbyFile.Here(lobby) ? LobbyFile.Use(d => d.members.Count, false) : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int i)
            => new CSteamID { m_SteamID = LobbyFile.Here(lobby) ? LobbyFile.Use(d => i >= 0 && i < d.members.Count ? d.members[i] : 0ul, false) : 0 };

        public static string GetLobbyData(CSteamID lobby, string key)
            => LobbyFile.Here(lobby) ? LobbyFile.Use(d => d.data.GetValueOrDefault(key, ""), false) : "";

        /// <summary>Only the owner may set lobby data.</summary>
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
            => LobbyFile.Here(lobby) && LobbyFile.Use(d =>
            {
                if (d.members.FirstOrDefault() != LobbyFile.Me) return false;
                d.data[key] = value ?? "";
                return true;
            }, true);

        public static string GetLobbyMemberData(CSteamID lobby, CSteamID user, string key)
            => LobbyFile.Here(lobby)
                ? LobbyFile.Use(d => d.memberData.TryGetValue(user.m_SteamID.ToString(), out var m) ? m.GetValueOrDefault(key, "") : "", false)
                : "";

        public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
        {
            if (!LobbyFile.Here(lobby)) return;
            LobbyFile.Use(d =>
            {
                string me = LobbyFile.Me.ToString();
                if (!d.members.Contains(LobbyFile.Me)) return 0;
                if (!d.memberData.TryGetValue(me, out var m)) d.memberData[me] = m = new();
                m[key] = value ?? "";
                return 0;
            }, true);
        }
    }
}

namespace Il2CppScheduleOne.Networking
{
    public partial class Lobby : MonoBehaviour
    {
        public bool IsInLobby => LobbyFile.Path != null;
        public ulong LobbyID => LobbyFile.Path != null ? LobbyFile.Id : 0;
        public int PlayerCount => LobbyFile.Path != null ? LobbyFile.Use(d => d.members.Count, false) : 0;

        /// <summary>Host: join the lobby kept in this file as member id (fresh member data); the first member owns it.</summary>
        public static void Join(string file, ulong id)
        {
            Leave();
            LobbyFile.Path = System.IO.Path.GetFullPath(file);
            LobbyFile.Me = id;
            ulong h = 14695981039346656037;   // the lobby's id: FNV-1a of the file's full path
            foreach (char c in LobbyFile.Path) unchecked { h = (h ^ c) * 1099511628211; }
            LobbyFile.Id = h | 1;
            LobbyFile.Use(d =>
            {
                if (!d.members.Contains(id)) d.members.Add(id);
                d.memberData[id.ToString()] = new();
                return 0;
            }, true);
            if (Singleton<Lobby>.Instance == null) new GameObject("Lobby").AddComponent<Lobby>();
        }

        /// <summary>Host: leave the lobby, taking this member's data with it (an emptied lobby loses its data too).</summary>
        public static void Leave()
        {
            if (LobbyFile.Path == null) return;
            LobbyFile.Use(d =>
            {
                d.members.Remove(LobbyFile.Me);
                d.memberData.Remove(LobbyFile.Me.ToString());
                if (d.members.Count == 0) d.data.Clear();
                return 0;
            }, true);
            LobbyFile.Path = null;
        }
    }
}

namespace Il2CppFishNet
{
    /// <summary>In a lobby its first member is the host (server and client), a later one a guest; no lobby: host.</summary>
    public static partial class InstanceFinder
    {
        public static bool IsServer { get { ulong o = LobbyFile.Owner(); return o == 0 || o == LobbyFile.Me; } }
        public static bool IsClient => true;
    }
}
