// Stand-in for the Unity engine: audio clips that keep their samples, and sources that print what plays.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioClip : Object
    {
        internal float[] Data = new float[0];
        public int samples { get; private set; }
        internal int channels;
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0;

        /// <summary>
        /// The stream argument is ignored here; Unity uses it to make a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length && at + i < Data.Length; i++) Data[at + i] = data[i];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float volume { get; set; } = 1;

        /// <summary>Prints one line, "[sound] name of the clip", to standard output.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            // Position and volume are ignored here; Unity instead creates a temporary game object
            // at that point whose audio source plays the clip.
            if (clip != null) Console.Out.WriteLine("[sound] " + clip.name);
        }
    }
}
