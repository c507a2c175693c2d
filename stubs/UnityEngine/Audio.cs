// Stand-in for the Unity engine: AudioSource, AudioClip and AudioListener. No sound is played; a source
// keeps its settings and counts as playing for its clip's length in unscaled frame time (or until
// stopped when it loops).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21 }

    public sealed class AudioClip : Object
    {
        public int samples;
        public int channels = 1;
        public int frequency = 44100;
        public bool isReadyToPlay = true;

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

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
            return true;
        }

        public bool SetData(float[] data, int offsetSamples) { return true; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
        public AudioVelocityUpdateMode velocityUpdateMode = AudioVelocityUpdateMode.Auto;

        public static void GetOutputData(float[] samples, int channel) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
    }

    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public bool ignoreListenerVolume;
        public bool ignoreListenerPause;
        public bool bypassEffects;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float panLevel = 1f;
        public float pan;
        public float spread;
        public float dopplerLevel = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public AudioVelocityUpdateMode velocityUpdateMode = AudioVelocityUpdateMode.Auto;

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

        public int timeSamples
        {
            get { return clip != null ? (int)(time * clip.frequency) : 0; }
            set { if (clip != null && clip.frequency > 0) time = (float)value / clip.frequency; }
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true;
            m_Paused = false;
            m_StartedAt = Now;
        }

        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void PlayScheduled(double time) { Play(); }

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

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_StartedAt = Now - (Rate > 0f ? m_PausedTime / Rate : 0f);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double until = Now + (Rate > 0f ? clip.length / Rate : 0f);
            if (until > m_OneShotUntil) m_OneShotUntil = until;
        }

        public void SetScheduledStartTime(double time) { }
        public void SetScheduledEndTime(double time) { }

        public void GetOutputData(float[] samples, int channel) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { if (samples != null) Array.Clear(samples, 0, samples.Length); }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
}
