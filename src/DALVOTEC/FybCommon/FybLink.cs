using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HoldTheFort;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// One door into HTF. Each forwarder calls the public FortifyApi from its own
    /// non-inlined method, so the API is only resolved when that method is actually called.
    /// </summary>
    internal static class FybLink
    {
        /// <summary>
        /// Cached probe result: -1 not yet probed, 0 absent, 1 present. A negative answer is kept
        /// too, so later reads never probe again.
        /// </summary>
        private static int _present = -1;

        /// Connected only if HTF is loaded and answers at contract level 3 or above.
        public static bool Present
        {
            get
            {
                if (_present >= 0) return _present == 1;
                // Marked absent before probing, so an exception part way through leaves the answer
                // as absent.
                _present = 0;
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // HTF is recognised only by this assembly name.
                        if (asm.GetName().Name != "EldeLio.Schedule2") continue;
                        _present = Level() >= 3 ? 1 : 0;
                        break;
                    }
                }
                catch { _present = 0; }
                return _present == 1;
            }
        }

        // The read lives in its own non-inlined method, so a missing member fails inside
        // Level's try rather than when Level itself is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)] private static int Level() { try { return LevelInner(); } catch { return 0; } }
        [MethodImpl(MethodImplOptions.NoInlining)] private static int LevelInner() => HoldTheFort.FortifyApi.Level;
        /// <summary>
        /// Each forwarder below names FortifyApi directly, so calling one without HTF loaded can
        /// fail when that method is compiled. Check Present first. NoInlining keeps any such
        /// failure inside the forwarder that was called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static string?  Version() => HoldTheFort.FortifyApi.Version;
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool     DevKeys() => HoldTheFort.FortifyApi.DevKeys;
        [MethodImpl(MethodImplOptions.NoInlining)] public static KeyCode  UseKey()  => HoldTheFort.FortifyApi.UseKey;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogEvent(string kind, string place, int crew, string outcome)
            => HoldTheFort.FortifyApi.LogEvent(kind, place, crew, outcome);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Collections.Generic.IReadOnlyList<(string Artist, AudioClip Clip)>? Songs()
            => HoldTheFort.FortifyApi.YourSongs;

        /// <summary>
        /// The arguments are passed through unchanged, with no checks or defaults on this side.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReserveArea(string key, Vector3 c, float r, float lot) => HoldTheFort.FortifyApi.ReserveArea(key, c, r, lot);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform? frame)
            => HoldTheFort.FortifyApi.AddBuildArea(key, inside, frame);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveBuildArea(string key) => HoldTheFort.FortifyApi.RemoveBuildArea(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddShelter(string key, Func<Vector3, bool> inside) => HoldTheFort.FortifyApi.AddShelter(key, inside);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveShelter(string key) => HoldTheFort.FortifyApi.RemoveShelter(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddTreeClearing(string key, Vector3 c, float r) => HoldTheFort.FortifyApi.AddTreeClearing(key, c, r);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveTreeClearing(string key) => HoldTheFort.FortifyApi.RemoveTreeClearing(key);

        /// <summary>
        /// Returns false if the spot could not be taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ParkFoodTruck(string key, Vector3 p, float yaw) => HoldTheFort.FortifyApi.ParkFoodTruck(key, p, yaw);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReleaseFoodTruck(string key) => HoldTheFort.FortifyApi.ReleaseFoodTruck(key);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool FoodTruckParkedBy(string key) => HoldTheFort.FortifyApi.FoodTruckParkedBy(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DevView(Vector3 from, Vector3 at) => HoldTheFort.FortifyApi.DevView(from, at);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DevViewEnd() => HoldTheFort.FortifyApi.DevViewEnd();

        /// <summary>
        /// Sets HTF's own input suppression flag, found by reflection; does nothing if HTF
        /// is not loaded or the field is missing.
        /// </summary>
        public static void Suppress(bool on)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Goes by reflection rather than FortifyApi, so it needs neither Present nor any
                // contract level.
                if (asm.GetName().Name != "EldeLio.Schedule2") continue;
                var type = asm.GetType("HoldTheFort.InputUtil");
                var field = type?.GetField("Suppressed", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) return;
                // Static field, so the target object is null.
                field.SetValue(null, on);
                return;
            }
        }
    }
}
