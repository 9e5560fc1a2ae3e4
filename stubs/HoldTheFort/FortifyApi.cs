// Stand-in for the companion mod (namespace HoldTheFort, assembly EldeLio.Schedule2): its public API for add-ons and its input flag.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HoldTheFort
{
    /// <summary>The add-on contract (level 3). Everything it is handed is kept in the dictionaries below.</summary>
    public static partial class FortifyApi
    {
        public static int Level { get; set; } = 3;
        public static string Version => "1.0.0-standin";
        public static KeyCode UseKey { get; set; } = KeyCode.F;
        public static bool DevKeys { get; set; } = true;

        public static readonly List<(string Kind, string Place, int Crew, string Outcome)> Events = new List<(string, string, int, string)>();
        public static IReadOnlyList<(string Artist, AudioClip Clip)> YourSongs { get; set; } = new List<(string, AudioClip)>();

        public static readonly Dictionary<string, (Vector3 Center, float Radius, float Lot)> Reserved = new Dictionary<string, (Vector3, float, float)>();
        public static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Frame)> BuildAreas = new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        public static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new Dictionary<string, Func<Vector3, bool>>();
        public static readonly Dictionary<string, (Vector3 Center, float Radius)> Clearings = new Dictionary<string, (Vector3, float)>();
        /// <summary>The one food truck: who parked it, where, facing which way (null key: free).</summary>
        public static string TruckKey;
        public static Vector3 TruckAt;
        public static float TruckYaw;
        /// <summary>The developer camera view asked for, if any.</summary>
        public static (Vector3 From, Vector3 At)? View;

        public static void LogEvent(string kind, string place, int crew, string outcome)
        {
            Events.Add((kind, place, crew, outcome));
            Console.Out.WriteLine($"[HoldTheFort] event {kind} at {place}, crew {crew}: {outcome}");
        }

        public static void ReserveArea(string key, Vector3 c, float r, float lot) => Reserved[key] = (c, r, lot);
        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform frame) => BuildAreas[key] = (inside, frame);
        public static void RemoveBuildArea(string key) => BuildAreas.Remove(key);
        public static void AddShelter(string key, Func<Vector3, bool> inside) => Shelters[key] = inside;
        public static void RemoveShelter(string key) => Shelters.Remove(key);
        public static void AddTreeClearing(string key, Vector3 c, float r) => Clearings[key] = (c, r);
        public static void RemoveTreeClearing(string key) => Clearings.Remove(key);

        /// <summary>False when someone else has the truck parked.</summary>
        public static bool ParkFoodTruck(string key, Vector3 p, float yaw)
        {
            if (TruckKey != null && TruckKey != key) return false;
            TruckKey = key; TruckAt = p; TruckYaw = yaw;
            return true;
        }
        public static void ReleaseFoodTruck(string key) { if (TruckKey == key) TruckKey = null; }
        public static bool FoodTruckParkedBy(string key) => key != null && TruckKey == key;

        public static void DevView(Vector3 from, Vector3 at) => View = (from, at);
        public static void DevViewEnd() => View = null;
    }

    public static partial class InputUtil
    {
        /// <summary>Set by add-ons while their menus own the keyboard.</summary>
        public static bool Suppressed;
    }
}
