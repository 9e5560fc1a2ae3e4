using System;
using UnityEngine;
using Schedule2.Game;

namespace GoneFishing
{
    /// Generated one-shots for the rod.
    internal static class FishSound
    {
        static AudioClip _whoosh, _splash, _click, _snap;
        /// <summary>
        /// Built on first access. If Make fails it returns null, so ?? tries again on the next
        /// access.
        /// </summary>
        public static AudioClip Whoosh => _whoosh ?? (_whoosh = Make("gf_whoosh", 0.45f, (t, r) =>
            (float)(r.NextDouble() * 2 - 1) * Mathf.Sin(t / 0.45f * Mathf.PI) * 0.25f * (0.6f + 0.4f * Mathf.Sin(t * 40f))));
        public static AudioClip Splash => _splash ?? (_splash = Make("gf_splash", 0.5f, (t, r) =>
            ((float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 9f) * 0.6f
            + Mathf.Sin(t * 900f * (1f - t)) * Mathf.Exp(-t * 14f) * 0.2f)));
        public static AudioClip Click => _click ?? (_click = Make("gf_click", 0.03f, (t, r) =>
            ((float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 300f) * 0.5f)));
        public static AudioClip Snap => _snap ?? (_snap = Make("gf_snap", 0.25f, (t, r) =>
            (((float)(r.NextDouble() * 2 - 1) * 0.5f + Mathf.Sin(t * 2400f) * 0.4f) * Mathf.Exp(-t * 25f))));

        static AudioClip Make(string name, float seconds, Func<float, System.Random, float> f)
        {
            try
            {
                const int rate = 22050;
                // For example, 0.45 s at 22050 Hz gives ceil(9922.5) = 9923 samples.
                int n = Mathf.CeilToInt(seconds * rate);
                // string.GetHashCode is randomised per process on .NET 6, so the noise differs
                // between runs.
                var r = new System.Random(name.GetHashCode());
                var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(n);
                // Clamping keeps the summed terms inside the [-1, 1] sample range.
                for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(f(i / (float)rate, r), -1f, 1f);
                var clip = Sfx.Create(name, n, 1, rate, false);
                Sfx.SetData(clip, data, 0);
                // Keeps the cached clip alive when unused assets are unloaded.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }
            catch { return null; }
        }

        public static void Play(AudioClip c, Vector3 at, float volume)
        {
            if (c == null) return;
            // Every one-shot plays at half the requested volume.
            try { AudioSource.PlayClipAtPoint(c, at, volume * 0.5f); } catch { }
        }
    }
}
