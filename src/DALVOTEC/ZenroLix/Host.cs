/*
 * Connects the mod to FortifyApi and drives its per-frame work. Init stores shared settings in
 * Kit, initialises FortifyApi and subscribes to its load, save and unload events. A game load
 * resets registration and restores placements; an unload clears placement and co-op state. Update
 * is called each frame and returns false until Ok is set and the game is in progress. Two player
 * notes are each shown at most once per install, gated by static flags within a session and by
 * hidden MelonPreferences entries across sessions.
 */
using MelonLoader;
using UnityEngine;
using DALVOTEC.FybCommon;

namespace DALVOTEC.ZenroLix;

internal static class Host
{
    /// <summary>
    /// Update and DrawHint do nothing while Ok is false.
    /// </summary>
    public static bool Ok;
    static bool _linkedTold;
    public static string LinkedInGameNote = "Fortify Your Base already sells these at the hardware stores.";

    /// <summary>Told exactly once per install.</summary>
    public static string WhereToBuyNote;
    static bool _whereTold;

    static string _linkedNote;
    static System.Action _onLoaded;
    static System.Action _onUnloaded;

    static string _folder;

    public static void Init(MelonMod mod, string folder, string title, string prefix, string linkedNote = null, System.Action onLoaded = null, System.Action onUnloaded = null)
    {
        _folder = folder;
        Kit.Log = mod.LoggerInstance;
        Kit.Prefix = prefix;
        Kit.Title = title;
        // Embedded models are looked up under the mod type's namespace plus ".models.", which
        // replaces Kit's default.
        Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
        FortifyApi.Init(mod, folder, title);
        _linkedNote = linkedNote;
        _onLoaded = onLoaded;
        _onUnloaded = onUnloaded;
        FortifyApi.AfterLoad += Loaded;
        FortifyApi.BeforeSave += Placement.Save;
        FortifyApi.Unloaded += Unloaded;
    }

    static void Loaded()
    {
        // Registration is reset before placements are loaded. The caller's callback runs next, and
        // its errors are only logged, so icon rendering in a coroutine always starts.
        Registration.ResetForNewScene();
        Placement.Load();
        try { _onLoaded?.Invoke(); } catch (System.Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }
        MelonCoroutines.Start(Registration.RenderIcons());
    }

    static void Unloaded()
    {
        // The caller's unload callback runs first and its errors are ignored, so the resets below
        // always run.
        try { _onUnloaded?.Invoke(); } catch { }
        Placement.Reset();
        CoopMirror.Reset();
    }

    public static bool Update()
    {
        if (!Ok) return false;
        // Registration is attempted every frame, before the in-game check, so it also runs outside
        // a game.
        try { Registration.TryRegister(); } catch { }
        if (!FortifyApi.InGame) return false;
        FortifyApi.Frame();
        try { StuckInput.Update(); } catch { }              // emergency unstick for stuck input blockers — before anything suppresses
        // When linked and given a note, the note is logged once per session and items go to shops
        // in linked mode every frame; otherwise they go in unlinked mode.
        if (FortifyApi.Linked && _linkedNote != null)
        {
            if (!_linkedTold)
            {
                _linkedTold = true;
                Kit.Log?.Msg(_linkedNote);
                TellLinkedOnce();                       // player-facing note, exactly once per install
            }
            Registration.TryAddToShops(true);    // retire/return our copy of every item FYB already carries
        }
        else Registration.TryAddToShops(false);
        if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
        {
            _whereTold = true;
            // _whereTold is set even when the note is skipped, so the decision is made once per
            // session; when linked, the linked note is shown in its place.
            if (!FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
        }
        // Placement errors are logged only on frames divisible by 600, about once per ten seconds
        // at 60 fps.
        try
        {
            Placement.Update();
        }
        catch (System.Exception ex) { if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message); }
        try { CoopMirror.Update(); } catch { }          // co-op mirror must survive any placement hiccup
        // The dev give needs DevKeys enabled, left Alt held and DevGiveKey pressed in the same
        // frame.
        if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt) && FortifyApi.KeyDown(Kit.DevGiveKey)) Placement.DevGive();
        return true;
    }

    static void TellLinkedOnce()
    {
        try
        {
            // The category is reused or created and the hidden flag is added on first use. The
            // flag is saved immediately, so later sessions skip the note. Any failure is
            // swallowed.
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var shown = cat.GetEntry<bool>("LinkedNoticeShown") ?? cat.CreateEntry("LinkedNoticeShown", false, display_name: "Linked notice shown",
                description: "Set once the in-game note about Fortify Your Base has been shown.", is_hidden: true);
            if (!shown.Value)
            {
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, LinkedInGameNote);
                MelonPreferences.Save();
            }
        }
        catch { }
    }

    static void TellWhereOnce()
    {
        try
        {
            // This works like the linked note but uses its own hidden entry, so each note is
            // tracked separately.
            var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
            var shown = cat.GetEntry<bool>("WhereNoticeShown") ?? cat.CreateEntry("WhereNoticeShown", false, display_name: "Where-to-buy notice shown",
                description: "Set once the in-game note about where the items are sold has been shown.", is_hidden: true);
            if (!shown.Value)
            {
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, WhereToBuyNote);
                MelonPreferences.Save();
            }
        }
        catch { }
    }

    public static void DrawHint()
    {
        // Before a game is running, or while Ok is false, no hint or pickup overlay is drawn.
        if (!Ok || !FortifyApi.InGame) return;
        try { FortifyApi.Hint(Placement.Hint); PickupHold.Draw(); } catch { }
    }
}
