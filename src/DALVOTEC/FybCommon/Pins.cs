using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.AvatarFramework.Animation;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// A character that stays put. The hold is applied on NPCMovement and NPCAnimation:
    ///   Warp / Warp_Client       — skipped while pinned
    ///   get_Velocity             — reads as zero while pinned
    ///   UpdateMovementAnimation  — replaced by a standing pose while pinned
    ///   IsNPCPositionValid       — answers true while pinned
    /// </summary>
    internal static class Pins
    {
        /// Pinned characters, by their NPCMovement pointer.
        private static readonly HashSet<IntPtr> Held = new HashSet<IntPtr>();

        /// <summary>
        /// Keyed by the native pointer of the character's NPCMovement, so the set is only
        /// meaningful for the world those objects live in.
        /// </summary>
        public static void Set(NPC npc, bool on)
        {
            try
            {
                var mv = npc != null ? npc.Movement : null;
                if (mv == null) return;
                if (on) Held.Add(mv.Pointer);
                else Held.Remove(mv.Pointer);
            }
            catch { }
        }

        public static bool IsHeld(NPC npc)
        {
            try { var mv = npc != null ? npc.Movement : null; return mv != null && Held.Contains(mv.Pointer); }
            catch { return false; }
        }

        /// <summary>
        /// Drop every pin; pointers from a previous world must not match new objects.
        /// </summary>
        public static void Reset() => Held.Clear();

        /// <summary>
        /// Patches the movement members found by name among the declared methods.
        /// </summary>
        public static void Patch(Harmony? h)
        {
            if (h == null) return;
            Type type = typeof(NPCMovement);
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                try
                {
                    // Every declared overload with these names gets the same prefix. The prefix
                    // binds only __instance, so it fits any signature.
                    if (m.Name == "Warp" || m.Name == "Warp_Client")
                        h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(WarpPrefix)));
                    else if (m.Name == "IsNPCPositionValid" && m.ReturnType == typeof(bool))
                        h.Patch(m, prefix: new HarmonyMethod(typeof(Pins), nameof(ValidPrefix)));
                }
                catch { }
            }
            // Each patch has its own try, so one missing member does not stop the others. Only
            // members declared on these types are found; inherited ones are not.
            try { MethodInfo? g = AccessTools.DeclaredPropertyGetter(type, "Velocity"); if (g != null) h.Patch(g, postfix: new HarmonyMethod(typeof(Pins), nameof(VelocityPostfix))); } catch { }
            try { MethodInfo? g = AccessTools.DeclaredMethod(typeof(NPCAnimation), "UpdateMovementAnimation"); if (g != null) h.Patch(g, prefix: new HarmonyMethod(typeof(Pins), nameof(AnimPrefix))); } catch { }
        }

        private static bool WarpPrefix(NPCMovement __instance)
        {
            // Returning false skips the warp. On any error, or when not pinned, the original runs.
            try { return __instance == null || !Held.Contains(__instance.Pointer); }
            catch { return true; }
        }

        private static void VelocityPostfix(NPCMovement __instance, ref Vector3 __result)
        {
            try { if (__instance != null && Held.Contains(__instance.Pointer)) __result = Vector3.zero; }
            catch { }
        }

        /// A pinned character gets no motion, direction or strafe, and the original
        /// animation update is skipped.
        private static bool AnimPrefix(NPCAnimation __instance)
        {
            try
            {
                NPC? npc = __instance != null ? __instance.npc : null;
                // A character that is not pinned keeps the original animation update.
                if (npc == null || !IsHeld(npc)) return true;
                AvatarAnimation? avatar = npc.Avatar != null ? npc.Avatar.Animation : null;
                if (avatar != null) { avatar.SetMotion(Vector3.zero, false); avatar.SetDirection(0f); avatar.SetStrafe(0f); }
                return false;
            }
            catch { return true; }
        }

        private static bool ValidPrefix(NPCMovement __instance, ref bool __result)
        {
            try
            {
                if (__instance == null || !Held.Contains(__instance.Pointer)) return true;
                // A pinned character's position always counts as valid, and the original check is
                // skipped.
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }
}
