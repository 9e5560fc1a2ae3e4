using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using DALVOTEC.FybCommon;

namespace DALVOTEC.ZenroLix;

/// <summary>
/// Adds add-on customers to the circle of existing local customers, so they can be reached through the
/// game's own connections. The list of locals is refreshed at most once a minute, and each add-on is
/// checked at most every five seconds. Links are added in both directions.
/// </summary>
internal static class Locals
{
    /// <summary>
    /// Native pointers are the identity used throughout, so two managed wrappers of the same game
    /// object count as the same NPC.
    /// </summary>
    private static readonly List<NPC> _locals = new();
    private static readonly HashSet<IntPtr> _localSet = new();
    /// <summary>
    /// Add-ons whose sample status has already been logged, so that detail appears only once per
    /// add-on.
    /// </summary>
    private static readonly HashSet<IntPtr> _reported = new();
    /// <summary>
    /// Starts far in the past so the 60-second age check passes on the first call.
    /// </summary>
    private static float _localsAt = -100f;
    private const int Nearest = 2;

    /// <summary>Clears the local list, the report list and the timers (for a new save).</summary>
    public static void Reset()
    {
        _locals.Clear();
        _localSet.Clear();
        _reported.Clear();
        _localsAt = -100f;
        _next = 0f;
    }

    private static float _next;

    private static bool _warned;

    public static void Keep(IList<NPC> ours, string title)
    {
        // A null or empty list returns without moving the timer, so a later non-empty call is not
        // delayed.
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        // The timer moves before the work, so a call that throws still waits five seconds before
        // retrying.
        _next = Time.unscaledTime + 5f;
        try
        {
            // Refreshes when there are no locals, when the first one has been destroyed (Unity
            // null), or when the list is over 60 seconds old.
            if (_locals.Count == 0 || _locals[0] == null || Time.unscaledTime - _localsAt > 60f) FindLocals();
            if (_locals.Count == 0) return;
            foreach (var n in ours)
            {
                if (n != null) Link(n, title);
            }
        }
        catch (Exception ex)
        {
            // Warns only once per session, because Reset does not clear this flag.
            if (!_warned)
            {
                _warned = true;
                Kit.Log?.Warning($"{title}: linking customers to the locals ({ex.Message}).");
            }
        }
    }

    private static void FindLocals()
    {
        _localsAt = Time.unscaledTime;
        _locals.Clear();
        _localSet.Clear();
        var own = new HashSet<IntPtr>();
        // Entities whose runtime type is declared outside the S1API assembly are treated as add-on
        // characters and excluded from the locals.
        var otherAsm = typeof(S1API.Entities.NPC).Assembly;
        foreach (var e in S1API.Entities.NPC.All)
        {
            try
            {
                if (e != null && e.GetType().Assembly != otherAsm && e.gameObject != null) own.Add(e.gameObject.Pointer);
            }
            catch
            {
            }
        }
        var nl = NPCManager.NPCRegistry;
        for (int i = 0; nl != null && i < nl.Count; i++)
        {
            var n = nl[i];
            // Only registry NPCs with relation data and a Customer component qualify as locals.
            if (n == null || n.gameObject == null || own.Contains(n.gameObject.Pointer) || n.RelationData == null) continue;
            if (n.gameObject.GetComponent<Customer>() == null) continue;
            _locals.Add(n);
            _localSet.Add(n.Pointer);
        }
    }

    private static bool Has(Il2CppSystem.Collections.Generic.List<NPC> list, NPC n)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e != null && e.Pointer == n.Pointer) return true;
        }
        return false;
    }

    private static void Join(NPC me, NPC local)
    {
        var mine = me.RelationData.Connections;
        if (!Has(mine, local)) mine.Add(local);
        // A local without relation data gets no link back, so the join is then one-way.
        var theirs = local.RelationData?.Connections;
        if (theirs != null && !Has(theirs, me)) theirs.Add(me);
    }

    /// <summary>Links the add-on to the nearest existing local(s) until it has the full circle, preferring
    /// locals in the same region.</summary>
    private static void Link(NPC me, string title)
    {
        var rel = me.RelationData;
        var mine = rel?.Connections;
        if (mine == null) return;
        int have = 0;
        bool touches = false;
        for (int i = 0; i < mine.Count; i++)
        {
            var n = mine[i];
            if (n == null || !_localSet.Contains(n.Pointer)) continue;
            have++;
            if (n.RelationData != null && n.RelationData.Unlocked) touches = true;
        }
        // Stops only when the add-on already has enough links and the player has a route in,
        // through an unlocked linked local or the add-on itself.
        if (have >= Nearest)
        {
            if (touches || rel.Unlocked) return;
        }
        var at = me.transform.position;
        var city = me.Region;
        var pool = new List<NPC>();
        foreach (var l in _locals)
        {
            if (l != null && l.Region == city) pool.Add(l);
        }
        // Without a region match take the nearest of everyone rather than nobody.
        if (pool.Count == 0) pool.AddRange(_locals);
        // Compares squared distances, which gives the same order as true distances without a
        // square root.
        pool.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));

        var added = new List<string>();
        foreach (var n in pool)
        {
            // Existing links count towards the limit, so this only tops up to two.
            if (have >= Nearest) break;
            if (Has(mine, n)) continue;
            Join(me, n);
            have++;
            if (n.RelationData.Unlocked) touches = true;
            added.Add(n.FirstName);
        }
        // If no linked local is unlocked yet, add one that is, so the player has a route to the add-on.
        if (!touches && !rel.Unlocked)
        {
            foreach (var n in pool)
            {
                if (!n.RelationData.Unlocked || Has(mine, n)) continue;
                Join(me, n);
                added.Add(n.FirstName + " (you know them)");
                break;
            }
        }
        // Logs only when a link was added and dev keys are on.
        if (added.Count == 0 || !FortifyApi.DevKeys) return;
        string sample = "";
        if (!_reported.Contains(me.Pointer))
        {
            _reported.Add(me.Pointer);
            try
            {
                var c = me.GetComponent<Customer>();
                string why = null;
                bool ok = c != null && c.SampleOptionValid(ref why);
                sample = rel.Unlocked ? " Already a customer." : ok ? " A sample can be offered now." : $" No sample yet: {why}.";
            }
            catch (Exception ex)
            {
                sample = " (sample check: " + ex.Message + ")";
            }
        }
        Kit.Log?.Msg($"{title}: {me.FirstName} knows {string.Join(", ", added)}.{sample}");
    }
}
