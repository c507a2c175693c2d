// Stand-in for the Unity engine: ParticleSystem. No particles are made; a system keeps its settings and
// counts as alive while it would emit (its duration, or until stopped when it loops) and for one
// particle lifetime after, in frame time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public float duration = 5f;
        // A looping system never ends by itself; the stand-in's systems end after their duration unless set to loop.
        public bool loop;
        public bool playOnAwake = true;
        public float startDelay;
        public float startLifetime = 5f;
        public float playbackSpeed = 1f;

        [NonSerialized] bool m_Emitting;
        [NonSerialized] bool m_Paused;
        [NonSerialized] double m_StartedAt;
        [NonSerialized] double m_StoppedAt = double.NegativeInfinity;
        [NonSerialized] float m_PausedTime;

        static double Now { get { return Time.time; } }

        double Speed { get { return playbackSpeed > 0f ? playbackSpeed : 0.0; } }

        void Settle()
        {
            if (m_Emitting && !m_Paused && !loop && Speed > 0 && (Now - m_StartedAt) * Speed >= startDelay + duration)
            {
                m_Emitting = false;
                m_StoppedAt = m_StartedAt + (startDelay + duration) / Speed;
            }
        }

        bool AliveSelf
        {
            get
            {
                Settle();
                if (m_Emitting) return true;
                if (Speed <= 0) return false;
                return (Now - m_StoppedAt) * Speed < startLifetime;
            }
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null)
            {
                yield return this;
                yield break;
            }
            foreach (ParticleSystem p in gameObject.GetComponentsInChildren<ParticleSystem>(true)) yield return p;
        }

        public bool isPlaying { get { Settle(); return m_Emitting && !m_Paused; } }
        public bool isPaused { get { return m_Paused; } }

        public float time
        {
            get
            {
                Settle();
                if (m_Paused) return m_PausedTime;
                if (!m_Emitting) return 0f;
                float t = (float)((Now - m_StartedAt) * Speed);
                return loop && duration > 0f ? t % duration : t;
            }
            set
            {
                if (m_Paused || !m_Emitting) m_PausedTime = value;
                else if (Speed > 0) m_StartedAt = Now - value / Speed;
            }
        }

        public void Play() { Play(true); }
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.PlaySelf();
        }

        void PlaySelf()
        {
            if (m_Paused)
            {
                m_Paused = false;
                m_StartedAt = Now - (Speed > 0 ? m_PausedTime / Speed : 0);
                return;
            }
            Settle();
            if (m_Emitting) return;
            m_Emitting = true;
            m_StartedAt = Now;
        }

        public void Stop() { Stop(true); }
        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.StopSelf();
        }

        void StopSelf()
        {
            Settle();
            if (m_Emitting || m_Paused)
            {
                m_Emitting = false;
                m_Paused = false;
                m_StoppedAt = Now;
            }
        }

        public void Pause() { Pause(true); }
        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.Settle();
                if (p.m_Emitting && !p.m_Paused)
                {
                    p.m_PausedTime = p.time;
                    p.m_Paused = true;
                }
            }
        }

        public void Clear() { Clear(true); }
        /// <summary>
        /// Unlike Unity, which removes every particle whether or not the system is playing, Clear
        /// here only drops the lifetime window left after a stop; a system that is still emitting
        /// is left as it is.
        /// </summary>
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
                if (!p.m_Emitting) p.m_StoppedAt = double.NegativeInfinity;
        }

        public bool IsAlive() { return IsAlive(true); }
        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem p in Systems(withChildren))
                if (p.AliveSelf) return true;
            return false;
        }
    }
}
