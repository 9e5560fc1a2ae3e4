/*
 * Opens embedded resources, gunzipping them when needed, wraps audio clip creation, exposes debug
 * state strings, and defines the fishing mod's catch table and MelonLoader entry point. At
 * start-up the mod registers host callbacks, config entries and catalog items for the rod, the
 * bait and every catch but the stash, then marks the host ready. Each frame the update and GUI
 * callbacks forward to the stand and the rod while the host is ready, and exceptions from either
 * are logged at most once per 30 seconds through a shared timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using DALVOTEC.FybCommon;
using DALVOTEC.ZenroLix;

namespace Schedule2
{
    internal static class Res
    {
        /// <summary>
        /// Resources are looked up in the assembly that holds this class.
        /// </summary>
        static readonly System.Reflection.Assembly Asm = typeof(Res).Assembly;

        /// Stream for an embedded resource; transparently inflates gzipped blobs.
        public static Stream Open(string name)
        {
            var s = Asm.GetManifestResourceStream(name);
            if (s == null) return null;
            // The first two bytes are checked against the gzip signature 0x1f 0x8b and the stream
            // is rewound, so a plain resource comes back unchanged from its start; an empty stream
            // reads -1 and is returned as is.
            int b1 = s.ReadByte(), b2 = s.ReadByte();
            s.Position = 0;
            if (b1 != 0x1f || b2 != 0x8b) return s;
            var mem = new MemoryStream();
            // The whole blob is inflated into memory, and disposing the GZipStream also closes the
            // resource stream; the caller owns the returned MemoryStream, rewound to 0.
            using (var gz = new GZipStream(s, CompressionMode.Decompress)) gz.CopyTo(mem);
            mem.Position = 0;
            return mem;
        }
    }
}

namespace Schedule2.Game
{
    /// Thin wrappers over AudioClip.Create/SetData.
    internal static class Sfx
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => AudioClip.Create(name, lengthSamples, channels, frequency, stream);

        /// <summary>
        /// A null clip yields false without calling SetData.
        /// </summary>
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int offset)
            => clip != null && clip.SetData(data, offset);
    }
}

namespace GoneFishing
{
    public static class Dev
    {
        public static string State()
        {
            // Joins the rod state and the stand location into one line.
            return Rod.State() + " | stand " + Stand.Where;
        }

        public static string Bite() { return Rod.Bite(); }
        public static string Reeled() { return Rod.Reeled(); }
        public static string Hook() { return Rod.Hook(); }
    }
}

namespace GoneFishing
{
    /// <summary>
    /// One entry of the catch table: model file, sale value, draw weight, pull strength and a
    /// kilogram range.
    /// </summary>
    internal sealed class Catch
    {
        public string Id;
        public string Name;
        public string Model;    // bundled glb
        public float Value;     // $ the buyer pays
        /// <summary>
        /// Across the table the weights sum to 100, so the mackerel's 30 is 30 of that total.
        /// </summary>
        public float Weight, Fight;  // relative chance to take the bait; how hard it pulls
        public float MinKg, MaxKg;
        public bool Junk;       // boots & stashes worth almost nothing
    }

    public sealed class FishCore : MelonMod
    {
        internal const string RodId = "gf_rod";
        internal const string BaitId = "gf_bait";

        // Boots and lost stashes are in it for flavour.
        internal static readonly List<Catch> Catches = new List<Catch> {
            new Catch { Id = "gf_mackerel",   Name = "Mackerel",      Model = "GF_Mackerel.glb",   Value = 12, Weight = 30, Fight = 0.15f, MinKg = 0.3f, MaxKg = 1.1f },
            new Catch { Id = "gf_seabass",    Name = "Sea Bass",      Model = "GF_SeaBass.glb",    Value = 25, Weight = 22, Fight = 0.3f,  MinKg = 0.8f, MaxKg = 3.5f },
            new Catch { Id = "gf_snapper",    Name = "Red Snapper",   Model = "GF_Snapper.glb",    Value = 40, Weight = 15, Fight = 0.4f,  MinKg = 1f,   MaxKg = 5f   },
            new Catch { Id = "gf_salmon",     Name = "Salmon",        Model = "GF_Salmon.glb",     Value = 60, Weight = 12, Fight = 0.55f, MinKg = 2f,   MaxKg = 8f   },
            new Catch { Id = "gf_halibut",    Name = "Halibut",       Model = "GF_Halibut.glb",    Value = 90, Weight = 8,  Fight = 0.6f,  MinKg = 4f,   MaxKg = 20f  },
            new Catch { Id = "gf_tuna",       Name = "Bluefin Tuna",  Model = "GF_Tuna.glb",       Value = 200, Weight = 4, Fight = 0.85f,  MinKg = 20f, MaxKg = 120f },
            new Catch { Id = "gf_goldencarp", Name = "Golden Carp",   Model = "GF_GoldenCarp.glb", Value = 1000, Weight = 0.6f, Fight = 0.95f, MinKg = 3f, MaxKg = 9f },
            new Catch { Id = "gf_boot",       Name = "Old Boot",      Model = "GF_Boot.glb",       Value = 1,  Weight = 6,  Fight = 0.05f, MinKg = 0.6f, MaxKg = 1.2f, Junk = true },
            new Catch { Id = "gf_stash",      Name = "Lost Stash",    Model = "GF_Stash.glb",      Value = 0,  Weight = 2.4f, Fight = 0.3f, MinKg = 4f, MaxKg = 9f, Junk = true },
        };

        /// <summary>
        /// Created in OnInitializeMelon and null until it runs.
        /// </summary>
        internal static MelonPreferences_Entry<float> RodPrice, BaitPrice, FishPay;

        public override void OnInitializeMelon()
        {
            try
            {
                // Registers the mod and its Loaded and Unloaded callbacks before any config or
                // catalog work.
                Host.Init(this, "GoneFishing", "Gone Fishing", "gf_", null, Loaded, Unloaded);

                // Reuses the category if it already exists rather than creating a second one.
                var cfg = MelonPreferences.GetCategory("GoneFishing") ?? MelonPreferences.CreateCategory("GoneFishing", "Gone Fishing");
                RodPrice = cfg.CreateEntry("RodPrice", 150f, "Fishing Rod price", "What Randy charges for a rod.");
                BaitPrice = cfg.CreateEntry("BaitPrice", 20f, "Bait price", "What Randy charges for a tub of bait (10 casts).");
                FishPay = cfg.CreateEntry("FishPay", 1f, "Fish prices", "Multiplies what Randy pays for your catch (1 = normal).");

                FortifyApi.SetNotifyIcon(RodId);

                Catalog.Add(new ItemSpec
                {
                    Id = RodId, Name = "Fishing Rod", Kind = PlaceKind.Ground,
                    Price = 150f, RotateStep = 0f, StackLimit = 1, NotSold = true,
                    IconColor = new Color(0.1f, 0.2f, 0.45f),
                    BuildModel = () => FishModels.Load("gf_Rod", "GF_Rod.glb", new Vector3(0.06f, 0.06f, 2f)),
                    IconModel = () =>
                    {
                        // The icon holds the same rod model under an extra parent, turned and
                        // stretched to 7 by 7 by 0.9 to fill the icon.
                        var icon = new GameObject("gf_RodIcon");
                        var m = FishModels.Load("gf_Rod", "GF_Rod.glb", new Vector3(0.06f, 0.06f, 2f));
                        m.transform.SetParent(icon.transform, false);
                        m.transform.localRotation = Quaternion.Euler(0, 90f, 40f);
                        m.transform.localScale = new Vector3(7f, 7f, 0.9f);
                        return icon;
                    },
                    Description = "A spinning rod from Randy's. Hold it facing open water and click to cast (uses 1 bait). When the bobber dips, click to hook, then hold the mouse to reel - ease off when the line gets tight.",
                });
                Catalog.Add(new ItemSpec
                {
                    Id = BaitId, Name = "Bait", Kind = PlaceKind.Ground,
                    Price = 2f, RotateStep = 0f, StackLimit = 50, NotSold = true,
                    IconColor = new Color(0.1f, 0.45f, 0.15f),
                    BuildModel = () => FishModels.Load("gf_Bait", "GF_Bait.glb", new Vector3(0.12f, 0.09f, 0.12f)),
                    Description = "Nightcrawlers and cut squid. Each cast uses one.",
                });
                // Every catch except the stash becomes a catalog item, so the junk description
                // only ever reaches the boot; each lambda captures its own c, since a foreach
                // variable is fresh per iteration.
                foreach (var c in Catches)
                {
                    if (c.Id == "gf_stash") continue;
                    Catalog.Add(new ItemSpec
                    {
                        Id = c.Id, Name = c.Name, Kind = PlaceKind.Ground,
                        Price = c.Value, RotateStep = 45f, StackLimit = 10, NotSold = true,
                        IconColor = new Color(0.3f, 0.45f, 0.55f),
                        BuildModel = () => FishModels.Fish(c),
                        Description = c.Junk ? "Somebody's old boot. Randy will take it off your hands for a dollar."
                            : "A fresh " + c.Name + " from the waters around Hyland Point. Sell it at Randy's stand, or put it on display.",
                    });
                }

                // Holding the rod hands placement over to the rod's own handler.
                Kit.CustomPlace[RodId] = Rod.Held;

                Host.WhereToBuyNote = "Gone Fishing: Randy has a bait & rod stand outside Randy's Bait & Tackle at the docks. Buy a rod and bait, fish off any dock or shore, and sell your catch back to him.";
                // Set only after all registration succeeds; an exception above leaves it unset,
                // and OnGUI then draws nothing.
                Host.Ok = true;
                LoggerInstance.Msg("Gone Fishing loaded. Randy's stand is outside Randy's Bait & Tackle at the docks.");
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the game keeps running without the mod.
                LoggerInstance.Error("Gone Fishing couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Kestrel fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// On load the stand is scheduled and the rod state cleared; on unload the rod is cleared
        /// before the stand.
        /// </summary>
        private static void Loaded() { Stand.Schedule(); Rod.Reset(); }

        private static void Unloaded() { Rod.Reset(); Stand.Clear(); }

        public override void OnUpdate()
        {
            // Nothing runs while the host's own update reports not ready.
            if (!Host.Update()) return;
            try
            {
                Stand.Update();
                Rod.Update();
            }
            catch (Exception e)
            {
                // Throttles warnings to one per 30 seconds of unscaled time; _warnedAt starts at
                // -100, so the first failure logs at once.
                if (Time.unscaledTime - _warnedAt > 30f)
                {
                    _warnedAt = Time.unscaledTime;
                    LoggerInstance.Warning("Gone Fishing: " + e.Message);
                }
            }
        }

        public override void OnGUI()
        {
            if (!Host.Ok || !FortifyApi.InGame) return;
            try
            {
                Rod.Draw();
                Stand.Draw();
            }
            catch (Exception e)
            {
                if (Time.unscaledTime - _warnedAt > 30f)
                {
                    _warnedAt = Time.unscaledTime;
                    LoggerInstance.Warning("Gone Fishing (drawing): " + e.Message);
                }
            }
            if (!Stand.Open) // the hint never obscures a UI popup
            {
                // Drawn outside the try block, so the hint still shows when rod or stand drawing
                // throws.
                Host.DrawHint();
                if (Stand.Hint != null) FortifyApi.Hint(Stand.Hint);
            }
        }

        /// <summary>
        /// Shared by OnUpdate and OnGUI, so a failure in either silences the other's warnings for
        /// the same 30 seconds.
        /// </summary>
        static float _warnedAt = -100f;
    }
}
