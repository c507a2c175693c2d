// Stand-in for the Unity engine: AudioSource, AudioClip and AudioListener. No sound is played; a source
// keeps its settings and counts as playing for its clip's length in unscaled frame time (or until
// stopped when it loops).
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples;
        public int channels = 1;
        public int frequency = 44100;

        public AudioClip() { name = ""; }

        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream)
        {
            AudioClip c = new AudioClip();
            c.name = name;
            c.samples = lengthSamples;
            c.channels = channels;
            c.frequency = frequency;
            return c;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, false, stream);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool ignoreListenerVolume;
        public int priority = 128;
        public float maxDistance = 500f;
        public float pan;

        [NonSerialized] bool m_Playing;
        [NonSerialized] bool m_Paused;
        [NonSerialized] double m_StartedAt;   // unscaled time at which time was 0
        [NonSerialized] float m_PausedTime;
        [NonSerialized] double m_OneShotUntil = double.NegativeInfinity;

        static double Now { get { return Time.unscaledTime; } }

        float Length { get { return clip != null ? clip.length : 0f; } }
        float Rate { get { return Math.Abs(pitch) > 0f ? Math.Abs(pitch) : 0f; } }

        void Settle()
        {
            if (m_Playing && !m_Paused && !loop && Rate > 0f && (Now - m_StartedAt) * Rate >= Length)
            {
                m_Playing = false;
                m_PausedTime = 0f;
            }
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                return (m_Playing && !m_Paused) || Now < m_OneShotUntil;
            }
        }

        public float time
        {
            get
            {
                Settle();
                if (!m_Playing) return 0f;
                if (m_Paused) return m_PausedTime;
                float t = (float)((Now - m_StartedAt) * Rate);
                float len = Length;
                return loop && len > 0f ? t % len : t;
            }
            set
            {
                Settle();
                if (m_Paused || !m_Playing) m_PausedTime = value;
                else m_StartedAt = Now - (Rate > 0f ? value / Rate : 0f);
            }
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_Paused = false;
            m_StartedAt = Now;
        }

        /// <summary>
        /// The delay is ignored and playback starts at once, while Unity waits the given number of
        /// samples before starting.
        /// </summary>
        public void Play(ulong delay) { Play(); }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_PausedTime = 0f;
            m_OneShotUntil = double.NegativeInfinity;
        }

        public void Pause()
        {
            Settle();
            if (!m_Playing || m_Paused) return;
            m_PausedTime = time;
            m_Paused = true;
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double until = Now + (Rate > 0f ? clip.length / Rate : 0f);
            if (until > m_OneShotUntil) m_OneShotUntil = until;
        }
    }
}
