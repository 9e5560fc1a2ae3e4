/*
 * Builds short mono clips by sampling a formula of time and a random source, then plays them at a
 * world position. Each property fills its field on first read through Make. Any failure yields
 * null, and Play skips null clips, so sounds drop out silently.
 */
using System;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Schedule2.Game;

namespace GoneFishing;

/// <summary>
/// One-shot procedural noise tied to what the reel's doing — a short whoosh, a splash,
/// a click and a snap. Clips are built once from generated samples through
/// Schedule2.Game.Sfx and cached.
/// </summary>
internal static class FishSound
{
    private static AudioClip _whoosh, _splash, _click, _snap;

    /// <summary>
    /// ??= assigns only a non-null result, so a clip whose Make failed is rebuilt on the next read.
    /// </summary>
    public static AudioClip Whoosh => _whoosh ??= Make("gf_whoosh", 0.45f,
        (t, r) => ((float)(r.NextDouble() * 2 - 1)) * Mathf.Sin(t / 0.45f * Mathf.PI) * 0.25f * (0.6f + 0.4f * Mathf.Sin(t * 40f)));
    public static AudioClip Splash => _splash ??= Make("gf_splash", 0.5f,
        (t, r) => ((float)(r.NextDouble() * 2 - 1)) * Mathf.Exp(-t * 9f) * 0.6f + Mathf.Sin(t * 900f * (1 - t)) * Mathf.Exp(-t * 14f) * 0.2f);
    public static AudioClip Click => _click ??= Make("gf_click", 0.03f,
        (t, r) => ((float)(r.NextDouble() * 2 - 1)) * Mathf.Exp(-t * 300f) * 0.5f);
    public static AudioClip Snap => _snap ??= Make("gf_snap", 0.25f,
        (t, r) => ((float)(r.NextDouble() * 2 - 1) * 0.5f + Mathf.Sin(t * 2400f) * 0.4f) * Mathf.Exp(-t * 25f));

    private static AudioClip Make(string name, float seconds, Func<float, System.Random, float> f)
    {
        try
        {
            int rate = 22050;
            // Rounds up, e.g. Click: 0.03 × 22050 = 661.5, giving 662 samples.
            int n = Mathf.CeilToInt(seconds * rate);
            // In .NET 6, string.GetHashCode is randomized per process, so the noise pattern
            // differs between runs.
            var rnd = new System.Random(name.GetHashCode());
            var buf = new Il2CppStructArray<float>(n);
            for (int i = 0; i < n; i++)
                buf[i] = Mathf.Clamp(f(i / (float)rate, rnd), -1f, 1f);
            var clip = Sfx.Create(name, n, 1, rate, false);
            Sfx.SetData(clip, buf, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch { return null; }
    }

    public static void Play(AudioClip c, Vector3 at, float volume)
    {
        if (c == null) return;
        // Halves the volume, so 1.0 plays at 0.5.
        try { AudioSource.PlayClipAtPoint(c, at, volume * 0.5f); } catch { }
    }
}
