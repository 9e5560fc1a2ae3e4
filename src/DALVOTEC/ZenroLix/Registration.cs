using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using S1API;
using S1API.Items;
using S1API.Rendering;
using S1API.Shops;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Storage;
using Il2CppSysColl = Il2CppSystem.Collections;
using StorableItemDefinition = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;

using SRegistry = Il2CppScheduleOne.Registry;

namespace DALVOTEC.ZenroLix
{
    /// <summary>Creates each item over a built-in template and gives it shelves where they sell.</summary>
    internal static class Registration
    {
        public static bool Registered => _registered;

        /// <summary>Builds the items, only once the game is ready.</summary>
        public static bool TryRegister()
        {
            if (_registered) return true;
            // Throttled to one check per second of unscaled time, so calling this every frame
            // while the game loads costs little.
            if (Time.unscaledTime < _nextAttempt) return false;
            // Set before the readiness check, so a failed check also waits a full second before
            // the next one.
            _nextAttempt = Time.unscaledTime + 1f;

            try
            {
                // The registry can throw before it exists. Until "grandfatherclock" resolves, the
                // game is taken as not ready and the call returns false to be retried.
                if (!SRegistry.InstanceExists || !SRegistry.ItemExists("grandfatherclock")) return false;
            }
            catch { return false; }

            Catalog.BuildTemplates();

            int made = 0;
            foreach (var spec in Catalog.Items)
            {
                try
                {
                    var equippable = ItemCreator.CreateEquippableBuilder()
                        .CreateBasicEquippable(Kit.Prefix + "Equippable_" + spec.Id)
                        .WithInteraction(allowPickup: true, allowStore: true)
                        .Build();

                    // The multiplier is clamped at zero, so a negative one makes the item free.
                    // For example, price 100 at 1.5 gives 150, and at -2 gives 0.
                    var def = ItemCreator.CreateBuilder()
                        .WithBasicInfo(spec.Id, spec.Name, spec.Description, ItemCategory.Furniture)
                        .WithPricing(spec.Price * Mathf.Max(0f, Kit.PriceMultiplier()), 0.5f)
                        .WithStackLimit(spec.StackLimit)
                        // Placeholder until we render the real image from the model below.
                        .WithIcon(Models.FallbackIcon(spec.IconColor))
                        .WithEquippable(equippable)
                        .Build();

                    // Only built definitions are kept. A spec that throws is logged and skipped,
                    // and it is never retried because registration still completes below.
                    if (def != null) { Definitions[spec.Id] = def; made++; }
                }
                catch (Exception e) { Kit.Log?.Error($"Couldn't create '{spec.Name}': {e.Message}"); }
            }

            // Runs after the loop so it sees every definition that was created.
            FixShopSettings();
            // Set even when made is 0, so after this TryRegister always returns true without
            // rebuilding.
            _registered = true;
            Kit.Log?.Msg($"Registered {made} item(s).");
            return true;
        }

        /// <summary>Lets each item be bought at any level, gives it the rack's shop categories and lets it appear on storage racks.</summary>
        private static void FixShopSettings()
        {
            // Only borrow the rack's categories if its list actually has entries.
            Il2CppSysColl.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance> cats = null;
            try
            {
                var rack = SRegistry.GetItem<StorableItemDefinition>("largestoragerack");
                // An empty list is ignored so items keep their own categories instead of getting
                // none.
                if (rack != null && rack.ShopCategories != null && rack.ShopCategories.Count > 0) cats = rack.ShopCategories;
            }
            catch { }

            foreach (var id in Definitions.Keys)
            {
                try
                {
                    var def = SRegistry.GetItem<StorableItemDefinition>(id);
                    if (def == null) continue;
                    def.RequiresLevelToPurchase = false;
                    if (cats != null) def.ShopCategories = cats;
                    // A stored item with no footprint tiles counts as missing and is swapped for
                    // the shared fallback so racks can display it.
                    if (BadStored(def.StoredItem))
                    {
                        var fallback = StoredFallback();
                        if (fallback != null) def.StoredItem = fallback;
                    }
                }
                catch { }
            }
        }

        private static bool BadStored(StoredItem s)
        {
            if (s == null) return true;                       // no render data at all
            // Reading the field through interop can throw, and any failure counts as unusable.
            try { var p = s._coordinateFootprintTilePairs; return p == null || p.Count == 0; }
            catch { return true; }
        }

        // Borrowed once and reused, so every rack we touch shows the same way.
        // A small group, just in case the game ever takes the first one out of the build.
        internal static StoredItem StoredFallback()
        {
            // Only a found model is cached. A null result is not, so later calls search again.
            if (_storedFallback != null) return _storedFallback;
            foreach (var src in new[] { "paracetamol", "flumedicine", "cuke", "energydrink", "baggie" })
            {
                try
                {
                    var d = SRegistry.GetItem<StorableItemDefinition>(src);
                    // The first candidate in list order with a usable footprint wins.
                    if (d != null && !BadStored(d.StoredItem)) { _storedFallback = d.StoredItem; break; }
                }
                catch { }
            }
            if (_storedFallback == null) Kit.Log?.Warning("No stored model found for storage racks; our items may not show on racks.");
            return _storedFallback;
        }

        private static readonly Dictionary<string, ItemDefinition> Definitions = new(StringComparer.OrdinalIgnoreCase);
        private static bool _registered;
        private static bool _iconsRendered;
        private static float _nextAttempt;
        private static StoredItem _storedFallback;

        // Shops come and go with the scene, so this is done once per scene once they're there.
        private static bool _shopsDone;

        /// <summary>Called when a new scene starts, so shops are done again next time.</summary>
        public static void ResetForNewScene() { _shopsDone = false; _shopAttempts = 0; }

        private static int _shopAttempts;
        private static float _nextShopAttempt;

        /// <summary>Puts each item on the shelf at its shops, once those shops exist.</summary>
        public static void TryAddToShops(bool onlyWithFyb = false)
        {
            // Does nothing until registration has finished with at least one definition.
            if (_shopsDone || !_registered || Definitions.Count == 0) return;
            if (Time.unscaledTime < _nextShopAttempt) return;
            // Two seconds between tries. The counter only grows on calls that pass this throttle.
            _nextShopAttempt = Time.unscaledTime + 2f;
            _shopAttempts++;

            // Which shops want something, so we only go looking for those.
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in Catalog.Items)
            {
                if (spec.NotSold) continue;
                if (onlyWithFyb && !spec.SoldWithFyb) continue;
                // A spec without its own Stores list uses Kit.Stores, here and in the per-shop
                // filter below.
                foreach (var s in spec.Stores ?? Kit.Stores) needed.Add(s);
            }
            // No shop wants anything, so there is nothing to wait for.
            if (needed.Count == 0) { _shopsDone = true; return; }

            int found = 0;
            foreach (var shopName in needed)
            {
                Shop shop = null;
                try { shop = ShopManager.GetShopByName(shopName); } catch { }
                if (shop == null) continue;
                found++;

                foreach (var spec in Catalog.Items)
                {
                    if (spec.NotSold) continue;
                    if (onlyWithFyb && !spec.SoldWithFyb) continue;
                    if (Array.IndexOf(spec.Stores ?? Kit.Stores, shopName) < 0) continue;
                    if (!Definitions.TryGetValue(spec.Id, out var def)) continue;
                    // The HasItem check keeps repeated passes from adding the same item twice.
                    try { if (!shop.HasItem(spec.Id)) shop.AddItem(def); }
                    catch (Exception e) { Kit.Log?.Warning($"Couldn't add {spec.Name} to {shopName}: {e.Message}"); }
                }
            }
            // Done once every shop is there, or after a while if at least one is; give up after enough tries.
            if (found == needed.Count || (found > 0 && _shopAttempts > 10)) { _shopsDone = true; Kit.Log?.Msg($"For sale at {string.Join(" and ", needed)}."); }
            else if (_shopAttempts > 30)
            {
                // Only reached with no shop found on the 31st try, which is about a minute at
                // two-second spacing.
                _shopsDone = true;
                Kit.Log?.Warning("Couldn't find the shops, so nothing is for sale this session.");
            }
        }

        public static IEnumerator RenderIcons()
        {
            // Skipped only after a run that produced at least one icon.
            if (_iconsRendered) yield break;

            // Give the save a few seconds to finish loading before taking any pictures.
            float wait = Time.unscaledTime + 6f;
            while (Time.unscaledTime < wait) yield return null;

            int done = 0;
            var failed = new List<ItemSpec>();
            // One item per frame, spreading the rendering cost.
            foreach (var spec in Catalog.Items) { if (RenderIcon(spec)) done++; else failed.Add(spec); yield return null; }

            // The ones that missed get two more tries, a little later each.
            for (int attempt = 0; failed.Count > 0 && attempt < 2; attempt++)
            {
                wait = Time.unscaledTime + 4f;
                while (Time.unscaledTime < wait) yield return null;
                // Walks backwards so RemoveAt doesn't skip the entry after a removed one.
                for (int i = failed.Count - 1; i >= 0; i--)
                {
                    if (RenderIcon(failed[i])) { done++; failed.RemoveAt(i); }
                    yield return null;
                }
            }
            // If every icon failed this stays false, and the next call starts the whole run over.
            _iconsRendered = done > 0;
        }

        /// <summary>Photographs one piece on its own and puts the picture on its listing.</summary>
        private static bool RenderIcon(ItemSpec spec)
        {
            GameObject model = null;
            try
            {
                // IconModel takes precedence over Template. With neither there is nothing to
                // photograph, and true stops retries.
                model = spec.IconModel != null ? spec.IconModel() : spec.Template != null ? UnityEngine.Object.Instantiate(spec.Template) : null;
                if (model == null) return true;

                // Off on its own, away from everything, so nothing else gets in the picture.
                model.transform.SetParent(null, false);
                // Far below the play area so other scene objects stay out of frame.
                model.transform.position = new Vector3(0f, -500f, 0f);
                model.SetActive(true);

                var sprite = IconFactory.GenerateIconSprite(model.transform, 256, false, true, 0.8f);
                // Only a null sprite is retried. Exceptions below return true, so those items keep
                // the fallback icon.
                if (sprite == null) return false;   // try again later rather than keep the plain colour block
                // Keeps Unity's unused-asset cleanup from unloading the sprite and texture while
                // only native code refers to them.
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

                var def = SRegistry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(spec.Id);
                if (def != null) def.Icon = sprite;
                try { ShopManager.RefreshItemIcon(spec.Id); } catch { }
                return true;
            }
            catch (Exception e) { Kit.Log?.Warning($"Icon for {spec.Name} couldn't be rendered: {e.Message}"); return true; }
            finally { if (model != null) UnityEngine.Object.Destroy(model); }
        }
    }
}
