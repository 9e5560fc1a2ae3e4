/*
 * Keeps item specs in insertion order in a list and by case-insensitive id in a dictionary. It
 * also builds each spec's model template once, parenting any that come back without a parent under
 * Models.Root. Core gathers the carry-prompt label and pass-through accessors for the log and the
 * view and rotate keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;

namespace DALVOTEC.ZenroLix
{
    /// <summary>Our items, by id.</summary>
    internal static class Catalog
    {
        public static readonly List<ItemSpec> Items = new List<ItemSpec>();
        private static readonly Dictionary<string, ItemSpec> ById = new Dictionary<string, ItemSpec>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A repeated id replaces the dictionary entry but leaves both specs in Items, so
        /// BuildTemplates visits both.
        /// </summary>
        public static void Add(ItemSpec s) { Items.Add(s); ById[s.Id] = s; }
        public static ItemSpec Get(string id) => string.IsNullOrEmpty(id) ? null : ById.TryGetValue(id, out var s) ? s : null;

        /// <summary>Built once, for copies to clone.</summary>
        public static void BuildTemplates()
        {
            foreach (var s in Items)
            {
                // Specs already built are skipped, so calling again only fills gaps; a build that
                // throws leaves Template null, and the next call retries it.
                if ((s.Template != null) || s.BuildModel == null) continue;
                try
                {
                    s.Template = s.BuildModel();
                    if (s.Template != null && s.Template.transform.parent == null) s.Template.transform.SetParent(Models.Root, false);
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't build the {s.Name} model: {e.Message}"); }
            }
        }
    }

    internal static class Core
    {
        /// <summary>The carry prompt's label, in one place.</summary>
        internal const string PickupLabel = "Hold Right Click";

        public static MelonLoader.MelonLogger.Instance Log => Kit.Log;
        public static KeyCode ViewKey => FybCommon.FortifyApi.UseKey;
        public static KeyCode RotateKey => Kit.RotateKey;
    }
}
