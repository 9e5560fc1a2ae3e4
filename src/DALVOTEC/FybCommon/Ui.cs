using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace DALVOTEC.FybCommon
{
    /// <summary>The mouse, and once-per-frame drawing helpers (everything below draws from inside OnGUI).</summary>
    internal static class Ui
    {
        // GUI styles for text are cached by size/alignment, otherwise every frame churns GC memory.
        private static readonly Dictionary<int, GUIStyle> Styles = new();
        // So are the solid background styles, one per colour, so Fill doesn't allocate every frame.
        private static readonly Dictionary<int, GUIStyle> Solid = new();
        // One cached style per texture drawn with Image.
        private static readonly Dictionary<IntPtr, GUIStyle> Pictures = new();

        /// <summary>Old school OnGUI mouse coords: origin top-left.</summary>
        public static Vector2 MousePos => _mouse;

        /// <summary>Re-sample the mouse. Shared across UIs that draw in the same frame.</summary>
        public static void Capture()
        {
            _mouse = MouseGui();
            // An unconsumed click stays armed for the press frame and the next one. For example,
            // pressed on frame 100, it drops at the Capture on frame 102.
            if (Keys.MouseDown(0)) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) _click = false;
        }

        /// <summary>Mouse position in GUI coordinates.</summary>
        private static Vector2 MouseGui()
        {
            // Input.mousePosition on the new input system throws - try it anyway, it is cheap.
            Vector2 m = default;
            bool got = false;
            try { m = Input.mousePosition; got = true; } catch { }
            if (!got)
            {
                try { var mo = Mouse.current; if (mo != null) m = mo.position.ReadValue(); }
                catch { }
            }
            // Flips y from the input system's bottom-left origin. For example, height 1080 and
            // mouse y 1000 gives 80.
            return new Vector2(m.x, Screen.height - m.y);
        }
        private static Vector2 _mouse;

        /// <summary>True once per physical click; Click consumes it.</summary>
        private static bool _click; private static int _clickFrame;
        /// <summary>
        /// Uses the position from the last Capture, not a fresh read.
        /// </summary>
        public static bool Hover(Rect r) => r.Contains(_mouse);
        public static bool Click(Rect r)
        {
            if (!_click || !r.Contains(_mouse)) return false;
            // Consumed, so only the first Click call whose rect holds the mouse sees it.
            _click = false;
            return true;
        }

        private static GUIStyle SolidStyle(Color c)
        {
            // Packs each channel, rounded to 0–255, into one byte. For example, (1, 0.5, 0, 1)
            // gives 0xFF8000FF. Colours that round alike share one style.
            int key = (int)(Math.Clamp(c.r, 0, 1) * 255 + .5f) << 24 | (int)(Math.Clamp(c.g, 0, 1) * 255 + .5f) << 16
                | (int)(Math.Clamp(c.b, 0, 1) * 255 + .5f) << 8 | (int)(Math.Clamp(c.a, 0, 1) * 255 + .5f);
            // A cached style is reused only while its texture still exists. Otherwise it is
            // rebuilt.
            if (Solid.TryGetValue(key, out var known) && known != null && known.normal.background != null) return known;
            // Past 600 colours every cached texture is destroyed, including ones behind styles
            // handed out earlier, and the cache starts empty.
            if (Solid.Count > 600)
            {
                // Too many colours cached; throw the old ones away.
                foreach (var gs in Solid.Values) if (gs != null && gs.normal.background != null) UnityEngine.Object.Destroy(gs.normal.background);
                Solid.Clear();
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var px = new Color32((byte)Math.Clamp(c.r * 255 + .5f, 0, 255), (byte)Math.Clamp(c.g * 255 + .5f, 0, 255),
                (byte)Math.Clamp(c.b * 255 + .5f, 0, 255), (byte)Math.Clamp(c.a * 255 + .5f, 0, 255));
            tex.SetPixels32(new Il2CppStructArray<Color32>(new[] { px, px, px, px }));
            tex.Apply();
            // These textures are freed only by the cleanup above.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var style = new GUIStyle();
            style.normal.background = tex;
            style.border = new RectOffset(0, 0, 0, 0);
            style.padding = new RectOffset(0, 0, 0, 0);
            style.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = style;
            return style;
        }

        /// <summary>
        /// A solid rectangle, drawn as an empty label with a cached solid style for its colour.
        /// Nearly transparent colours are skipped.
        /// </summary>
        public static void Fill(Rect r, Color c) { if (c.a > .003f) GUI.Label(r, "", SolidStyle(c)); }

        /// <summary>
        /// Draws a texture as the background of a style, built once per texture and cached.
        /// </summary>
        public static void Image(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            // Keyed by native pointer, so different wrappers of one texture share a style. Entries
            // are never removed.
            if (!Pictures.TryGetValue(tex.Pointer, out var st) || st == null)
            {
                st = new GUIStyle();
                st.normal.background = tex;
                st.border = new RectOffset(0, 0, 0, 0);
                st.padding = new RectOffset(0, 0, 0, 0);
                Pictures[tex.Pointer] = st;
            }
            GUI.Label(r, "", st);
        }

        /// <summary>
        /// A real image: the whole texture across the whole rect, drawn with Graphics.DrawTexture on repaint.
        /// </summary>
        public static void Picture(Rect r, Texture tex)
        {
            if (tex == null) return;
            var e = Event.current;
            // OnGUI runs once per event. Drawing only on Repaint gives one draw per frame.
            if (e != null && e.type == EventType.Repaint) Graphics.DrawTexture(r, tex);
        }

        public static void Frame(Rect r, Color c, float t = 2f)
        {
            // Four strips of width t inside r. The corners overlap, so translucent colours look
            // denser there.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // Packs size, anchor, bold and wrap into distinct keys, since anchor*4 plus 3 stays
            // below 64. For example, size 17, MiddleCenter, bold and wrap gives 1107.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out var st) || st == null)
            {
                st = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    alignment = a,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    wordWrap = wrap
                };
                Styles[key] = st;
            }
            // Set on every call because all texts with the same key share this style.
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        /// <summary>Accent-coloured button, returns true the frame it is clicked.</summary>
        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool hot = enabled && Hover(r);
            Color bg = !enabled ? new Color(.18f, .18f, .20f, .9f)
                : selected ? new Color(.85f, .65f, .20f, .97f)
                : hot ? new Color(.36f, .32f, .46f, .97f) : new Color(.24f, .22f, .30f, .95f);
            Color edge = new Color(1f, 1f, 1f, hot ? .55f : .25f);
            Fill(r, bg);
            Frame(r, enabled ? edge : new Color(1, 1, 1, .08f), 2f);
            Color fg = !enabled ? new Color(.5f, .5f, .55f) : selected ? Color.black : Color.white;
            Text(r, label, size, fg);
            // When disabled, Click isn't called, so the click stays available to other controls.
            return enabled && Click(r);
        }
    }
}
