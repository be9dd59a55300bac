// Stand-in for Unity's audio (AudioClip, AudioSource): nothing is heard; clips keep their float samples and
// sources keep their settings and a record of what they were asked to play.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency == 0 ? 0 : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: bad length/channels/frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data.Length == 0 ? 0 : m_Data[(start + i) % m_Data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && m_Data.Length > 0; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
        internal override Object CloneShallow()
        {
            var c = (AudioClip)base.CloneShallow();
            c.m_Data = (float[])m_Data.Clone();
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        float m_StartTime;
        bool m_Playing;
        [NonSerialized] int m_PlayCount;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get => m_Playing ? (Time.unscaledTime - m_StartTime) * pitch : 0f; set => m_StartTime = Time.unscaledTime - value; }
        // Playing lasts until Stop, or until the clip's length has passed when not looping.
        public bool isPlaying => m_Playing && isActiveAndEnabled && (loop || clip == null || time < clip.length);
        // Stand-in record of what was played: the Play count, and every PlayOneShot clip with its volume scale.
        public int PlayCount => m_PlayCount;
        [NonSerialized] public readonly List<(AudioClip clip, float volumeScale)> OneShots = new List<(AudioClip, float)>();

        public void Play() { m_PlayCount++; m_Playing = true; m_StartTime = Time.unscaledTime; }
        public void Stop() => m_Playing = false;
        /// <summary>
        /// Pause only clears the playing flag and leaves the start time as it was, so after UnPause
        /// the time counts the paused span too, unlike Unity, which resumes from where it paused.
        /// </summary>
        public void Pause() => m_Playing = false;
        public void UnPause() => m_Playing = true;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add((clip, volumeScale));
    }
}
