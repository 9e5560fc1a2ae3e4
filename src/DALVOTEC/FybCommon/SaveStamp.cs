using System;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using MelonLoader;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Which save a file belongs to, identified by the active save's creation time.
    /// </summary>
    internal static class SaveStamp
    {
        /// Slack when judging a file older than its save's creation time.
        private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

        /// The active save's creation time in ticks, or "" when unknown.
        public static string Current()
        {
            try
            {
                var info = Singleton<LoadManager>.Instance?.ActiveSaveInfo;
                if (info == null) return "";
                long ticks = info.DateCreated.Ticks;
                // A zero tick count, the default DateTime, counts as unknown.
                return ticks > 0 ? ticks.ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A stored stamp that differs from the current one is stale. Without a stored stamp,
        /// a file last written before the current save was created is stale. Anything
        /// unknown is not stale.
        /// </summary>
        public static bool IsStale(string path, string stored)
        {
            try
            {
                string cur = Current();
                if (cur.Length == 0) return false;
                if (path == null || !File.Exists(path)) return false;
                // A stored stamp is compared as text with the current stamp, so any difference
                // counts as stale.
                if (!string.IsNullOrEmpty(stored)) return stored != cur;
                var info = Singleton<LoadManager>.Instance.ActiveSaveInfo;
                if (info == null) return false;

                // The raw ticks are taken without the kind. The kind decides only which file clock
                // is compared against them.
                var createdUtc = new DateTime(info.DateCreated.Ticks);
                bool createdIsUtc;
                try { createdIsUtc = info.DateCreated.Kind == Il2CppSystem.DateTimeKind.Utc; }
                catch { createdIsUtc = false; }      // unreadable → treated as local
                DateTime mtime = createdIsUtc
                    ? File.GetLastWriteTimeUtc(path)
                    : File.GetLastWriteTime(path);
                // With a save created at 12:00, a file written at 11:59 is kept and one written at
                // 11:57 is stale.
                return mtime < createdUtc - Tolerance;
            }
            catch { return false; }
        }

        /// <summary>
        /// Move a stale file out of the path a loader will read, keeping its bytes
        /// beside it with a ".previous-game" suffix.
        /// </summary>
        public static void Retire(string path)
        {
            try
            {
                string parking = path + ".previous-game";
                // File.Move throws if the target exists, so the earlier copy is deleted first.
                // Only one previous copy is kept.
                if (File.Exists(parking)) File.Delete(parking);
                File.Move(path, parking);
            }
            catch { }
        }
    }
}
