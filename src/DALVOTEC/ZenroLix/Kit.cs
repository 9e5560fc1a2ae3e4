/*
 * Holds shared settings and extension hooks read across the mod. Host.Init overwrites Log, Prefix,
 * Title and ModelResourcePrefix, so those values are only defaults until it runs.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace DALVOTEC.ZenroLix;

internal static class Kit
{
    public static MelonLogger.Instance Log;
    public static string Prefix = "wk_";                // FYB's is "fyb_"; ours must never collide
    public static string ModelResourcePrefix = "ZenroLix.models.";
    public static string Title = "EldeLio";
    public static string SaveKey = "Items";
    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
    /// <summary>
    /// PriceMultiplier and Busy are replaceable delegates; by default prices are unchanged and the
    /// mod is never busy.
    /// </summary>
    public static System.Func<float> PriceMultiplier = () => 1f;
    public static KeyCode RotateKey = KeyCode.R;
    public static KeyCode DevGiveKey = KeyCode.U;

    public delegate bool UseHandler(Placement.Placed p, RaycastHit hit, out string hint);

    public delegate bool Placer(ItemSpec spec, Camera cam, Il2CppScheduleOne.PlayerScripts.Player player, out string hint);
    /// <summary>
    /// Lookups ignore case, so "Wk_Door" and "wk_door" reach the same handler.
    /// </summary>
    public static readonly Dictionary<string, UseHandler> Use = new(System.StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, Placer> CustomPlace = new(System.StringComparer.OrdinalIgnoreCase);
    public static System.Func<bool> Busy = () => false;
    public static System.Func<Placement.Placed, bool> CanPickUp;
    public static event System.Action<Placement.Placed> Created;
    public static event System.Action<Placement.Placed> Removed;

    /// <summary>
    /// Subscriber exceptions are logged with the item's name and swallowed, so raising the event
    /// never throws to the caller.
    /// </summary>
    internal static void RaiseCreated(Placement.Placed p) { try { Created?.Invoke(p); } catch (System.Exception ex) { Log?.Warning(p?.Spec?.Name + ": " + ex.Message); } }
    internal static void RaiseRemoved(Placement.Placed p) { try { Removed?.Invoke(p); } catch (System.Exception ex) { Log?.Warning(p?.Spec?.Name + ": " + ex.Message); } }
}
