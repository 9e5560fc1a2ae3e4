using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace DALVOTEC.FybCommon
{
    /// <summary>
    /// Shared code for the add-ons: whether Fortify Your Base is there or not, a small save file per game, keeping
    /// NPCs drawn, keys and menus, simple materials and parts, and a few tiny UI helpers so menus look like the
    /// game's. Call FortifyApi.Init(...) once when the mod starts.
    /// </summary>
    internal static partial class FortifyApi
    {
        static MelonLogger.Instance _log;
        static string _folder;

        static MelonPreferences_Entry<bool> _devKeys;
        static HarmonyLib.Harmony _harmony;
        static bool _loaded, _inGame;

        //--- The icon shown on notifications: an item id, looked up once. ---
        static string _iconItem;
        static Sprite _icon;

        /// <summary>Pick the item whose icon goes on this mod's notifications.</summary>
        public static void SetNotifyIcon(string itemId)
        {
            _iconItem = itemId;
            // Clearing the cached sprite makes the next Notify look up the new item's icon.
            _icon = null;
        }

        /// <summary>
        /// A notification the way the game's own notices look, with the chosen item's icon. Falls back to the log
        /// when the game's notifications aren't there.
        /// </summary>
        public static void Notify(string title, string text)
        {
            try
            {
                var notif = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance;
                if (notif == null) { Log(title + ": " + text); return; }
                if (_icon == null && !string.IsNullOrEmpty(_iconItem))
                {
                    // A failed lookup leaves _icon null, so the next Notify tries again. Until
                    // then, notes go out without an icon.
                    try { _icon = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(_iconItem)?.Icon; }
                    catch { }
                }
                notif.SendNotification(title, text, _icon, 6f, true);
            }
            catch (System.Exception e) { Log(title + ": " + text + " (" + e.Message + ")"); }
        }

        /// <summary>Hands an event to Fortify Your Base's log. A no-op without their mod.</summary>
        public static void LogEvent(string kind, string place, int crew, string outcome)
        {
            if (FybLink.Present) { try { FybLink.LogEvent(kind, place, crew, outcome); } catch { } }
        }

        static bool _patched;
        //--- This game's save file for the mod. ---
        static string _file;
        static bool _readThisSession;
        //--- Only switched back on when we switched it off. ---
        static bool _gameKeysOff;
        public static event Action BeforeSave;
        public static event Action AfterLoad;
        public static event Action Unloaded;

        /// <summary>
        /// Call once from OnInitializeMelon(). folder = the mod's own folder (used for the save file and menu id),
        /// title shows up in MelonPreferences.
        /// keepDrawnIdPrefixes lists NPCs to leave drawn (see KeepDrawn), chosen by their ids.
        /// </summary>
        public static void Init(MelonMod mod, string folder, string title, params string[] keepDrawnIdPrefixes)
        {
            _log = mod.LoggerInstance;
            _folder = folder;
            DrawnIds.AddRange(keepDrawnIdPrefixes);

            var cat = MelonPreferences.CreateCategory(folder, title);
            _devKeys = cat.CreateEntry("DevKeys", false, "Developer keys", "Test keys (for the mod's author).");
            // The key is read once, here. Changing the setting during play takes effect after a
            // restart.
            _use = Keys.Parse(cat.CreateEntry("UseKey", "E", "Use key", "Key for using things. With Fortify Your Base installed, its own use key is used instead.").Value, KeyCode.E);

            S1API.Lifecycle.GameLifecycle.OnLoadComplete += OnLoaded;
            S1API.Lifecycle.GameLifecycle.OnSaveStart += OnSaving;
            S1API.Lifecycle.GameLifecycle.OnPreSceneChange += OnLeaving;
            _harmony = mod.HarmonyInstance;
        }

        //--------------- Logging ---------------

        public static void Log(string msg)
        {
            _log?.Msg(msg);
        }

        //--------------- Every frame: the mod's main loop calls this once ---------------

        public static void Frame()
        {
            Ui.Capture();
            Shared.Update();
            DrawPass();
            RainCover.Update();
            TreeCut.Update();
        }

        //--------------- Knowing whether their mod is there, and reading their settings menu ---------------

        /// <summary>True when Fortify Your Base is installed and ready. False when my mod is running on its own.</summary>
        public static bool Linked
        {
            get { return FybLink.Present; }
        }

        public static string LinkedVersion
        {
            // Null without the other mod. "?" when it is there but its version can't be read.
            get { return FybLink.Present ? Safe(() => FybLink.Version(), "?") : null; }
        }

        static int _inGameFrame = -1;
        /// <summary>True once a save is loaded and a run is running. False on the menu and while one is loading. Cached per frame — the value is the same from every caller within a frame, so the game isn't asked again each time.</summary>
        public static bool InGame
        {
            get
            {
                // The game is asked at most once per frame. Starting the frame marker at -1 makes
                // the first call always ask.
                if (Time.frameCount == _inGameFrame) return _inGame;
                _inGameFrame = Time.frameCount;
                _inGame = false;
                if (_loaded)
                {
                    try
                    {
                        var lm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
                        _inGame = lm != null && lm.IsGameLoaded;
                    }
                    catch { }
                }
                return _inGame;
            }
        }

        /// <summary>True when a network game is running and this machine is the guest (the host is whose mod saves things).</summary>
        public static bool IsGuest
        {
            // When FishNet can't be asked, the machine counts as the host, so a single-player game
            // always saves.
            get { try { return Il2CppFishNet.InstanceFinder.IsClient && !Il2CppFishNet.InstanceFinder.IsServer; } catch { return false; } }
        }

        public static bool IsHost { get { return !IsGuest; } }

        /// <summary>
        /// On when DevKeys is switched on here, or when Fortify Your Base's own dev keys are on.
        /// (MelonPreferences can't see another mod's settings, so my own DevKeys switch is checked too.)
        /// </summary>
        public static bool DevKeys
        {
            get
            {
                return (_devKeys != null && _devKeys.Value)
                    || (FybLink.Present && Safe(() => FybLink.DevKeys(), false));
            }
        }

        //--------------- Save data ---------------
        // Only the host writes the save file. With DataReady false, nothing is saved.

        /// <summary>True once this game's data has been read (or started fresh). While false, menus stay locked and OnSave won't write.</summary>
        public static bool DataReady { get; private set; }
        /// <summary>The mod's single use key: Fortify Your Base's own use key when it's installed, else the UseKey setting (E by default).</summary>
        public static KeyCode UseKey { get { return FybLink.Present ? Safe(() => FybLink.UseKey(), _use) : _use; } }

        static KeyCode _use = KeyCode.E;

        /// <summary>True while the game's own controls are switched off by GameKeys(false).</summary>
        public static bool GameKeysOff { get { return _gameKeysOff; } }

        /// <summary>
        /// Tell the game's keyboard to stand down (false) or come back (true), so keys mean the mod's own menu while
        /// it's up.
        /// </summary>
        public static void GameKeys(bool on)
        {
            try
            {
                var gi = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.GameInput>.Instance;
                var pi = gi != null ? gi.PlayerInput : null;
                if (pi == null)
                {
                    // The player input is gone (for example, between scenes), so the flag is just
                    // cleared. Nothing is left waiting to be re-enabled later.
                    if (on) _gameKeysOff = false;
                }
                else if (!on)
                {
                    // The flag pairs each deactivate with one activate. A second GameKeys(false)
                    // does nothing, and GameKeys(true) only re-enables controls this code switched
                    // off.
                    if (!_gameKeysOff) { pi.DeactivateInput(); _gameKeysOff = true; }
                }
                else if (_gameKeysOff)
                {
                    pi.ActivateInput();
                    _gameKeysOff = false;
                }
            }
            catch
            {
                if (on) _gameKeysOff = false;
            }
        }

        //--------------- Music from their mod ---------------

        /// <summary>The songs Fortify Your Base offers, as file name + sound. Empty without their mod.</summary>
        public static IReadOnlyList<(string file, AudioClip clip)> YourSongs
        {
            get { if (FybLink.Present) { try { return FybLink.Songs() ?? NoSongs; } catch { } } return NoSongs; }
        }

        static readonly List<(string file, AudioClip clip)> NoSongs = new List<(string file, AudioClip clip)>();

        //--------------- One raw-input gate for the whole mod ---------------

        public static bool KeyDown(KeyCode k)
        {
            return Keys.Down(k);
        }

        public static bool KeyHeld(KeyCode k)
        {
            return Keys.Held(k);
        }

        /// <summary>A name box is up: false while typing is over, true while typing so keys can't fire a hotkey.</summary>
        public static void Typing(bool on)
        {
            // Three gates are set together: this mod's own keys, the game's IsTyping flag, and the
            // other mod's keys when it is installed.
            Keys.Suppressed = on;   // a name box is up: my own keys can't fire over the typing
            try { Il2CppScheduleOne.GameInput.IsTyping = on; } catch { }
            if (FybLink.Present) { try { FybLink.Suppress(on); } catch { } }
        }

        //--------------- Keeping NPCs drawn (the game skips people far from the camera) ---------------

        /// <summary>Pin or unpin this NPC (see Pins).</summary>
        public static void Pin(GameObject npc, bool on)
        {
            try
            {
                var n = npc == null ? null : npc.GetComponent<NPC>();
                if (n != null) Pins.Set(n, on);
            }
            catch { }
        }

        /// <summary>Keep this NPC drawn from further away: its culling and visibility ranges are raised to at least 130.</summary>
        public static void KeepDrawn(NPC n)
        {
            if (n == null) return;
            try
            {
                var a = n.Avatar;
                if (a == null) return;
                if (a._cullingRange < 130f) a._cullingRange = 130f;
                // 16900 is 130 squared, since this field holds a squared distance. Both ranges are
                // only ever raised, never lowered.
                if (a._visibilityRangeSqr < 16900f) a._visibilityRangeSqr = 16900f;   // (130)
            }
            catch { }
        }
        // The NPCs to leave drawn, by the start of their ids.
        static readonly System.Collections.Generic.List<string> DrawnIds = new System.Collections.Generic.List<string>();
        static float _nextDraw;
        static readonly System.Collections.Generic.HashSet<System.IntPtr> Drawn = new System.Collections.Generic.HashSet<System.IntPtr>();

        static void DrawPass()
        {
            // Runs at most every 2 seconds of unscaled time, so it keeps going while the game is
            // paused with timeScale 0.
            if (DrawnIds.Count == 0 || Time.unscaledTime < _nextDraw || !_loaded) return;
            _nextDraw = Time.unscaledTime + 2f;
            try
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var n = reg[i];
                    if (n == null) continue;
                    // Once an NPC has matched a prefix, its pointer is remembered, so the string
                    // compare happens once per NPC per scene.
                    bool mine = Drawn.Contains(n.Pointer);
                    if (!mine)
                    {
                        // A null ID is compared as an empty string rather than throwing.
                        string id = n.ID ?? "";
                        foreach (string pre in DrawnIds)
                            if (id.StartsWith(pre, System.StringComparison.Ordinal)) { mine = true; break; }
                        if (!mine) continue;
                        Drawn.Add(n.Pointer);
                    }
                    KeepDrawn(n);
                }
            }
            catch { }
        }

        //--------------- Build zones (Fortify Your Base) ---------------
        // The key is unique per mod; each call hands over to their mod and does nothing without it.

        /// <summary>Reserve an area around a point in their mod's build zones. Only when Fortify Your Base is installed.</summary>
        public static void ReserveArea(string key, Vector3 centre, float radius, float lot = 0f)
        {
            if (FybLink.Present) { try { FybLink.ReserveArea(key, centre, radius, lot); } catch { } }
        }
        public static void AddBuildArea(string key, System.Func<Vector3, bool> inside, Transform gridFrame = null)
        {
            if (FybLink.Present) { try { FybLink.AddBuildArea(key, inside, gridFrame); } catch { } }
        }
        public static void RemoveBuildArea(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveBuildArea(key); } catch { } }
        }

        /// <summary>A sheltered area: their mod handles it when it's there, otherwise this mod's own rain cover does.</summary>
        public static void AddShelter(string key, System.Func<Vector3, bool> inside)
        {
            if (FybLink.Present) { try { FybLink.AddShelter(key, inside); } catch { } }
            else RainCover.Add(key, inside);
        }
        public static void RemoveShelter(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveShelter(key); } catch { } }
            else RainCover.Remove(key);
        }

        /// <summary>A sphere of ground cleared of trees: their mod does it when it's there, otherwise this mod's own tree cutting does.</summary>
        public static void AddTreeClearing(string key, Vector3 centre, float radius)
        {
            if (FybLink.Present) { try { FybLink.AddTreeClearing(key, centre, radius); } catch { } }
            else TreeCut.Add(key, centre, radius);
        }
        public static void RemoveTreeClearing(string key)
        {
            if (FybLink.Present) { try { FybLink.RemoveTreeClearing(key); } catch { } }
            else TreeCut.Remove(key);
        }

        //--------------- One food truck for all the mod's food buildings (their mod decides) ---------------

        /// <summary>
        /// Ask their mod to park the food truck for this key at a spot. True when it was parked; false without
        /// their mod or when it couldn't be.
        /// </summary>
        public static bool ParkFoodTruck(string key, Vector3 pos, float yaw)
        {
            if (FybLink.Present) { try { return FybLink.ParkFoodTruck(key, pos, yaw); } catch { } }
            return false;
        }
        /// <summary>Gives the spot back.</summary>
        public static void ReleaseFoodTruck(string key)
        {
            if (FybLink.Present) { try { FybLink.ReleaseFoodTruck(key); } catch { } }
        }
        /// <summary>True while this key's the one with it parked.</summary>
        public static bool FoodTruckParkedBy(string key)
        {
            if (FybLink.Present) { try { return FybLink.FoodTruckParkedBy(key); } catch { } }
            return false;
        }

        //--------------- Dev view (dev keyboard) ---------------

        /// <summary>Ask their mod for a dev view with the eye at from, looking at at. A no-op without their mod.</summary>
        public static void DevView(Vector3 from, Vector3 at)
        {
            if (FybLink.Present) { try { FybLink.DevView(from, at); } catch { } }
        }
        /// <summary>End the dev view.</summary>
        public static void DevViewEnd()
        {
            if (FybLink.Present) { try { FybLink.DevViewEnd(); } catch { } }
        }
        static T Safe<T>(Func<T> f, T fallback)
        {
            try { return f(); } catch { return fallback; }
        }

        //--------------- Materials and parts ---------------

        static Shader _lit;
        static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        static Shader LitShader()
        {
            if (_lit != null) return _lit;
            // URP Lit first, then Simple Lit, then any loaded material whose shader name has
            // "Lit", then Standard. A found shader is cached. If all fail, the next call searches
            // again.
            _lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            if (_lit == null)
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _lit = m.shader; break; }
                }
            }
            if (_lit == null) _lit = Shader.Find("Standard");
            return _lit;
        }

        static Material MakeMat(string key, Color color, float metallic, float smoothness, Color? emission)
        {
            // The first call for a key fixes the material. Later calls with the same key and a
            // different colour get the first one back. A destroyed material is rebuilt.
            if (Mats.TryGetValue(key, out var have) && have != null) return have;
            var m = new Material(LitShader()) { name = "FYBA_" + key };
            m.color = color;
            // m.color sets _Color, and URP shaders read _BaseColor, so both are set to cover
            // whichever shader LitShader found.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            // URP takes _Smoothness and the Standard shader takes _Glossiness. Each is set only
            // where the shader has it.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (emission.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            // Only the dictionary holds these, so they are kept from being unloaded when Unity
            // sweeps unused assets.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Mats[key] = m;
            return m;
        }

        /// <summary>A lit material, made once per key.</summary>
        public static Material Mat(string key, Color c, float metallic = 0f, float smoothness = 0.3f)
        {
            return MakeMat(key, c, metallic, smoothness, null);
        }

        public static Material Emissive(string key, Color c, Color emission, float smoothness = 0.4f)
        {
            return MakeMat(key, c, 0f, smoothness, emission);
        }

        public static Material Glow(string key, Color c)
        {
            // Emission is the colour times 2.5. For example, (0.4, 0.2, 0.1) glows at (1.0, 0.5,
            // 0.25), which goes over 1 as soon as a channel is above 0.4.
            return MakeMat(key, c, 0f, 0.5f, c * 2.5f);
        }

        /// <summary>A primitive under parent, in local space, with no collider unless asked for.</summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m,
                                      Vector3? euler = null, bool collider = false, string name = null)
        {
            var go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once, so physics never sees it for a frame
            // the way a deferred Destroy would allow.
            if (!collider) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            // worldPositionStays false keeps pos, euler and scale as local values under parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            if (name != null) go.name = name;
            return go;
        }

        //--------------- Tiny UI helpers ---------------

        public static void UiFill(Rect r, Color c) { Ui.Fill(r, c); }

        public static void UiFrame(Rect r, Color c, float t = 2f) { Ui.Frame(r, c, t); }

        public static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true)
        {
            Ui.Text(r, s, size, c, a, bold, true);
        }

        public static bool UiButton(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            return Ui.Button(r, label, enabled, selected, size);
        }

        //--------------- Menus (for settings pages the game has no list for) ---------------

        /// <summary>
        /// Stop the player looking around and keep keys from moving them, while my own menu is up.
        /// Call once when the menu opens, CloseMenu once when it closes.
        /// </summary>
        public static void OpenMenu(string name)
        {
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                // The name given here must match the one passed to CloseMenu, since the camera
                // removes the UI element by that name.
                if (cam != null) { cam.AddActiveUIElement(name); cam.SetCanLook(false); }
            }
            catch { }
            // Each step has its own try, so a missing camera doesn't stop movement from being
            // locked, and the cursor is always freed.
            try
            {
                var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (mv != null) mv.CanMove = false;
            }
            catch { }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void CloseMenu(string name)
        {
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null) { cam.RemoveActiveUIElement(name); cam.SetCanLook(true); }
            }
            catch { }
            try
            {
                var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (mv != null) mv.CanMove = true;
            }
            catch { }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Shows a note centred on screen over a quiet dark box, only while the cursor is locked and no loading
        /// screen is up. Call every frame; pass null or empty to show nothing. For a note, not a menu (menus are Ui).
        /// </summary>
        public static void Hint(string text)
        {
            // A visible cursor that isn't locked is taken to mean a menu is up, and the note stays
            // hidden then.
            if (string.IsNullOrEmpty(text) || (Cursor.visible && Cursor.lockState != CursorLockMode.Locked) || LoadingScreenUp()) return;

            float w = Screen.width, h = Screen.height;
            // Scaled to a 1080-high screen and clamped to 0.85–2. At 1080p: s = 1, text 18, box up
            // to 920 wide, padding 14.
            float s = Mathf.Clamp(h / 1080f, 0.85f, 2f);
            int size = Mathf.RoundToInt(18 * s);
            float boxW = Mathf.Min(w - 40f, 920f * s);
            float pad = 14f * s;
            // At 1080p a 100-character note estimates 100·18·0.56 = 1008 pixels over 892 usable,
            // which gives 2 lines. Each '\n' adds a line, capped at 4.
            int lines = Mathf.Clamp(Mathf.CeilToInt(text.Length * size * 0.56f / (boxW - 2f * pad)), 1, 4);   // the game font's average letter ≈ 0.56×size
            for (int i = 0; i < text.Length; i++) if (text[i] == '\n') lines = Mathf.Min(4, lines + 1);
            // With 2 lines at 1080p the box is 2·18·1.4 + 12 = 62.4 high.
            float lineH = lines * size * 1.4f + 12f * s;
            float bottom = HintStack(lineH + 6f * s);
            // Centred across the screen, with its top at 72% of the height, moved up by
            // HintStack's offset.
            Rect r = new Rect((w - boxW) * 0.5f, h * 0.72f - bottom, boxW, lineH);
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.66f));
            Ui.Text(new Rect(r.x + pad, r.y, r.width - 2f * pad, r.height),
                text, size, Color.white, TextAnchor.MiddleCenter, true, true);
        }

        static int _stackFrame = -1;
        static EventType _stackEvent;
        static float _stacked;

        /// <summary>Notes drawn in the same GUI pass stack upwards: how far up this one goes, with its height kept for the next.</summary>
        static float HintStack(float height)
        {
            var e = Event.current != null ? Event.current.type : EventType.Repaint;
            if (_stackFrame != Time.frameCount || _stackEvent != e) { _stackFrame = Time.frameCount; _stackEvent = e; _stacked = 0f; }
            float at = _stacked;
            _stacked += height;
            return at;
        }

        static int _loadFrame = -1;

        /// <summary>True while the game's own loading screen is up — my notes steer clear of it.</summary>
        public static bool LoadingScreenUp()
        {
            // Same once-per-frame cache as InGame. A failure counts as no loading screen.
            if (_loadFrame == Time.frameCount) return _loadUp;
            _loadFrame = Time.frameCount;
            try
            {
                var ls = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.LoadingScreen>.Instance;
                _loadUp = ls != null && ls.IsOpen;
            }
            catch { _loadUp = false; }
            return _loadUp;
        }
        static bool _loadUp;

        //--------------- Shared state between this mod's own pieces ---------------
        // The mod's own pieces talk to each other through here, by key.

        /// <summary>Set a shared-state value.</summary>
        public static void ShareState(string key, string value) { Shared.Set(key, value); }

        /// <summary>The current value of a shared-state key, or null when nobody has set it.</summary>
        public static string SharedState(string key) { return Shared.Get(key); }

        /// <summary>Ask for an action instead of doing it; whoever listens on the key takes it up.</summary>
        public static void SendRequest(string key, string value) { Shared.Request(key, value); }

        /// <summary>Take (and clear) what's been asked for since last looked, and listen on the key from now on.</summary>
        public static List<string> TakeRequests(string key)
        {
            // Listening starts before taking, so requests sent from here on are kept for this key.
            Shared.Listen(key);
            return Shared.Take(key);
        }

        //--------------- The mod's save file for this game ---------------

        static System.Collections.Generic.Dictionary<string, string> _data = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>Read a value from this mod's data for this game. Null if never set. This live list is what's saved each time the game saves.</summary>
        public static string GetData(string key)
        {
            return key != null && _data.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>Write a value into this mod's data for this game (goes out with the next save). Null or "" stores an empty string.</summary>
        public static void SetData(string key, string value)
        {
            // A null value is stored as "", so after a SetData GetData returns "" and not null.
            if (key != null) _data[key] = value ?? "";
        }

        sealed class SaveDoc
        {
            public string Created { get; set; }
            public int Version { get; set; } = 1;
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }

        static void OnLoaded()
        {
            _loaded = true;
            // OnLoaded fires on every load, but the Harmony patches must go on only once per
            // process.
            if (!_patched)
            { _patched = true; try { Pins.Patch(_harmony); } catch (System.Exception e) { Log("Pins: " + e.Message); } }
            // Cleared before reading so a missing or unreadable file never leaves another game's
            // values in place.
            _data = new Dictionary<string, string>();
            _file = FileFor(SavePath());
            try
            {
                if (_file != null && System.IO.File.Exists(_file))
                {
                    var doc = JsonSerializer.Deserialize<SaveDoc>(System.IO.File.ReadAllText(_file));
                    // A file whose Created stamp SaveStamp counts as stale belongs to an earlier
                    // game in this slot. It is set aside and this game starts with empty data.
                    if (doc != null && SaveStamp.IsStale(_file, doc.Created))
                    { Log("This is a new game in a save slot that was used before, so this mod starts fresh here (the old game's data was set aside)."); SaveStamp.Retire(_file); doc = null; }
                    if (doc?.Data != null) _data = doc.Data;
                }
                else if (_file != null)
                {
                    // Only when there is no file of this mod's own for the save. Once a file is
                    // written here, the other mod's file is never read again.
                    Migrate();   // no file of mine for this game yet: pick up what Fortify Your Base's save file holds for it
                }
            }
            catch (System.Exception e)
            {
                // DataReady still turns true below, so the next save replaces the unreadable file
                // with whatever the session holds.
                Log("Couldn't read the save (" + e.Message + "); starting fresh.");
            }
            _readThisSession = true;
            DataReady = true;
            Log(FybLink.Present
                ? "Linked up with Fortify Your Base " + LinkedVersion + "."
                : "Running on its own.");

            // Listeners run only after _data holds this game's values and DataReady is true, so
            // they can read with GetData straight away.
            try { AfterLoad?.Invoke(); }
            catch (System.Exception e) { Log("Load: " + e.Message); }
        }
        static void Migrate()
        {
            try
            {
                string old = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "HoldTheFort", "Saves",
                                           System.IO.Path.GetFileName(_file));
                // Uses the same file name under the other mod's folder, so it only matches when
                // both mods name the save the same way.
                if (!System.IO.File.Exists(old) || SaveStamp.IsStale(old, null)) return;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(old));
                if (!doc.RootElement.TryGetProperty("Addons", out var a) || a.ValueKind != JsonValueKind.Object) return;
                int n = 0;
                foreach (var p in a.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) { _data[p.Name] = p.Value.GetString(); n++; }
                if (n > 0) Log("Picked up this save's progress from Fortify Your Base's save file.");
            }
            catch (System.Exception e) { Log("Couldn't read Fortify Your Base's save file (" + e.Message + ")."); }
        }
        static void OnSaving()
        {
            // Without DataReady and _readThisSession, a save made before this game's data was read
            // would overwrite the file with an empty list. A guest never writes.
            if (!DataReady || !_readThisSession || IsGuest) return;   // only the host's own sessions write
            // Runs before serializing so listeners can SetData their latest state into what gets
            // written. A throwing listener is logged and the save still goes ahead.
            try { BeforeSave?.Invoke(); }
            catch (System.Exception e) { Log($"Save: {e.Message}"); }
            // If the path couldn't be worked out at load time, it is tried again here. With no
            // path at all, nothing is written.
            string file = _file ?? FileFor(SavePath());
            if (file == null) return;
            try
            {
                // The full text goes to a .tmp file first, so a failed serialize or write leaves
                // the existing save file as it was.
                string tmp = file + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(new SaveDoc
                {
                    Created = SaveStamp.Current(),
                    Data = _data,
                }, new JsonSerializerOptions { WriteIndented = true }));
                // File.Move without the overwrite flag throws when the target exists, so the old
                // file is deleted first.
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                System.IO.File.Move(tmp, file);
            }
            catch (System.Exception e)
            {
                Log("Couldn't save: " + e.Message);
            }
        }
        static void OnLeaving()
        {
            // Listeners hear Unloaded only for a game whose data was actually read.
            if (DataReady) { try { Unloaded?.Invoke(); } catch { } }
            DataReady = false;
            _loaded = false;
            _readThisSession = false;
            _file = null;
            // Everything per-game is reset here, so the next load starts from nothing even when
            // the same slot is loaded again.
            _data = new Dictionary<string, string>();   // drop this game's data rather than carry it onto another
            Shared.Reset();
            Pins.Reset();
            // NPC pointers belong to the scene being left. Keeping them could match different
            // objects in the next one.
            Drawn.Clear();
            RainCover.Reset();
            TreeCut.Reset();
        }

        static string SavePath()
        {
            var lm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            string p = null;
            try { p = lm?.ActiveSaveInfo?.SavePath; } catch { }
            if (string.IsNullOrEmpty(p)) { try { p = lm?.LoadedGameFolderPath; } catch { } }
            return p;
        }
        static string FileFor(string savePath)
        {
            if (string.IsNullOrWhiteSpace(savePath)) return null;
            // Trailing slashes are cut first so "…\SaveGame_1\" and "…\SaveGame_1" give the same
            // name and the same hash.
            string trimmed = savePath.TrimEnd('/', '\\');
            var safe = new System.Text.StringBuilder();
            foreach (char c in System.IO.Path.GetFileName(trimmed))
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            uint hash = 2166136261;
            // FNV-1a over the lowercased path with every backslash turned into '/', so two
            // spellings of one folder give one file, while two slots that share a folder name
            // under different parents still get different files.
            foreach (char c in trimmed.ToLowerInvariant().Replace('\\', '/'))
                unchecked { hash = (hash ^ c) * 16777619; }
            string dir = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, _folder ?? "FortifyAddon", "Saves");
            System.IO.Directory.CreateDirectory(dir);
            // For a save path ending in "SaveGame_1\" the name is "SaveGame_1_" plus eight hex
            // digits of the hash, plus ".json". Characters other than letters, digits, '_' and '-'
            // in the folder name become '_'.
            return System.IO.Path.Combine(dir, $"{safe}_{hash:x8}.json");
        }
    }
}
