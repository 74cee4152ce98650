// Stand-in for UnityEngine (engine): AudioClip holding its samples and AudioSource holding its settings; playback is a no-op.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    // The audio types are looked up by the engine's module assembly name; that name resolves to this stand-in.
    internal static class AudioModuleName
    {
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (o, e) =>
            new System.Reflection.AssemblyName(e.Name).Name == "UnityEngine.AudioModule" ? typeof(AudioSource).Assembly : null;
#pragma warning restore CA2255
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        int _channels;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || frequency < 1 || lengthSamples < 0) throw new ArgumentException("Invalid AudioClip parameters");
            return new AudioClip { name = name, _channels = channels, _data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames; data is interleaved by channel.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
