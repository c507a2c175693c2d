// Stand-in for the Unity engine: the legacy Animation component, its states, clips and events.
// Nothing is sampled onto transforms. A state plays for its clip's length in frame time (Time.time)
// and then ends, unless it loops or clamps forever; a clip of unknown length ends at once.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationPlayMode { Stop = 0, Queue = 1, Mix = 2 }

    // A reference to engine-held data: true while it exists, as the scripts test it with if (state).
    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference exists) { return !ReferenceEquals(exists, null); }
    }

    public sealed class AnimationEvent
    {
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public float time;
        public AnimationState animationState { get; internal set; }
    }

    public sealed class AnimationClip : Object
    {
        readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();

        public float length;
        public WrapMode wrapMode = WrapMode.Default;
        public bool legacy = true;

        public AnimationClip() { name = ""; }

        public AnimationEvent[] events
        {
            get { return m_Events.ToArray(); }
            set { m_Events.Clear(); if (value != null) m_Events.AddRange(value); }
        }
    }

    public sealed class AnimationState : TrackedReference
    {
        internal Animation owner;
        internal bool playing;
        double m_StartTime;   // Time.time at which time was 0 while playing
        float m_Time;         // time while not playing
        float m_Speed = 1f;

        public string name;
        public AnimationClip clip;
        public float weight;
        public int layer;
        public WrapMode wrapMode = WrapMode.Default;

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            this.owner = owner;
            this.clip = clip;
            this.name = name;
            if (clip != null) wrapMode = clip.wrapMode;
        }

        internal static double Now { get { return Time.time; } }

        internal WrapMode EffectiveWrap
        {
            get
            {
                WrapMode w = wrapMode != WrapMode.Default ? wrapMode : (owner != null ? owner.wrapMode : WrapMode.Default);
                return w == WrapMode.Default ? WrapMode.Once : w;
            }
        }

        internal bool Ends { get { return EffectiveWrap == WrapMode.Once; } }

        // The frame time at which a playing state reaches its end.
        internal double EndsAt
        {
            get
            {
                if (m_Speed <= 0f) return double.PositiveInfinity;
                return m_StartTime + length / m_Speed;
            }
        }

        internal void Start(double at, float fromTime)
        {
            playing = true;
            m_StartTime = at - (m_Speed != 0f ? fromTime / m_Speed : 0f);
            m_Time = fromTime;
        }

        internal void Halt()
        {
            playing = false;
            m_Time = 0f;
        }

        public bool enabled
        {
            get { if (owner != null) owner.Advance(); return playing; }
            set
            {
                if (owner != null) owner.Advance();
                if (value == playing) return;
                if (value) Start(Now, m_Time);
                else { m_Time = time; playing = false; }
            }
        }

        public float length { get { return clip != null ? clip.length : 0f; } }

        public float time
        {
            get
            {
                if (owner != null) owner.Advance();
                if (!playing) return m_Time;
                float t = (float)((Now - m_StartTime) * m_Speed);
                if (EffectiveWrap == WrapMode.ClampForever && t > length) t = length;
                return t;
            }
            set
            {
                if (owner != null) owner.Advance();
                m_Time = value;
                if (playing) m_StartTime = Now - (m_Speed != 0f ? value / m_Speed : 0f);
            }
        }

        public float normalizedTime
        {
            get { float l = length; return l > 0f ? time / l : 0f; }
            set { time = value * length; }
        }

        public float speed
        {
            get { return m_Speed; }
            set
            {
                float t = time;
                m_Speed = value;
                time = t;
            }
        }

        /// <summary>
        /// Does nothing here, where Unity limits the state to animating the given transform and, by
        /// default, its children.
        /// </summary>
        public void AddMixingTransform(Transform mix) { }
        public void AddMixingTransform(Transform mix, bool recursive) { }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        // The clips and their names are the component's data (a copy made by Instantiate keeps them);
        // the states are built from them at run time.
        List<AnimationClip> m_Clips = new List<AnimationClip>();
        List<string> m_ClipNames = new List<string>();
        [NonSerialized] List<AnimationState> m_StateList;
        [NonSerialized] List<AnimationState> m_QueueList;

        List<AnimationState> m_States
        {
            get
            {
                if (m_StateList == null)
                {
                    m_StateList = new List<AnimationState>();
                    for (int i = 0; i < m_Clips.Count && i < m_ClipNames.Count; i++)
                        m_StateList.Add(new AnimationState(this, m_Clips[i], m_ClipNames[i]));
                }
                return m_StateList;
            }
        }

        List<AnimationState> m_Queue
        {
            get
            {
                if (m_QueueList == null) m_QueueList = new List<AnimationState>();
                return m_QueueList;
            }
        }

        public AnimationClip clip;
        public WrapMode wrapMode = WrapMode.Default;

        AnimationState Find(string name)
        {
            if (name == null) return null;
            foreach (AnimationState s in m_States)
                if (s.name == name) return s;
            return null;
        }

        public AnimationState this[string name] { get { Advance(); return Find(name); } }

        public IEnumerator GetEnumerator()
        {
            Advance();
            return new List<AnimationState>(m_States).GetEnumerator();
        }

        // Ends the states whose time has run out and starts queued ones after them, up to now.
        internal void Advance()
        {
            double now = AnimationState.Now;
            while (true)
            {
                double ended = double.NegativeInfinity;
                foreach (AnimationState s in m_States)
                {
                    if (s.playing && s.Ends && s.EndsAt <= now)
                    {
                        ended = Math.Max(ended, s.EndsAt);
                        s.Halt();
                    }
                }
                if (m_Queue.Count == 0) return;
                bool busy = false;
                foreach (AnimationState s in m_States)
                    if (s.playing) { busy = true; break; }
                if (busy) return;
                AnimationState next = m_Queue[0];
                m_Queue.RemoveAt(0);
                if (!m_States.Contains(next)) continue;
                next.Start(double.IsNegativeInfinity(ended) ? now : ended, 0f);
            }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                foreach (AnimationState s in m_States)
                    if (s.playing) return true;
                return false;
            }
        }

        public bool IsPlaying(string name)
        {
            Advance();
            AnimationState s = Find(name);
            return s != null && s.playing;
        }

        public int GetClipCount() { return m_States.Count; }

        public AnimationClip GetClip(string name)
        {
            AnimationState s = Find(name);
            return s != null ? s.clip : null;
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            AnimationState s = Find(newName);
            int i = m_ClipNames.IndexOf(newName);
            if (s != null && i >= 0)
            {
                s.clip = clip;
                m_Clips[i] = clip;
                return;
            }
            m_States.Add(new AnimationState(this, clip, newName));
            m_Clips.Add(clip);
            m_ClipNames.Add(newName);
        }

        /// <summary>
        /// The frame range and loop frame are ignored and the whole clip is added, where Unity
        /// builds a new clip from the frames firstFrame to lastFrame.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) { AddClip(clip, newName); }
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame, bool addLoopFrame) { AddClip(clip, newName); }

        public void RemoveClip(AnimationClip clip) { RemoveWhere(s => s.clip == clip); }

        public void RemoveClip(string clipName) { RemoveWhere(s => s.name == clipName); }

        void RemoveWhere(Predicate<AnimationState> match)
        {
            m_States.RemoveAll(match);
            m_Queue.RemoveAll(match);
            m_Clips.Clear();
            m_ClipNames.Clear();
            foreach (AnimationState s in m_States)
            {
                m_Clips.Add(s.clip);
                m_ClipNames.Add(s.name);
            }
        }

        AnimationState DefaultState()
        {
            if (clip == null) return null;
            foreach (AnimationState s in m_States)
                if (s.clip == clip) return s;
            AddClip(clip, clip.name);
            return Find(clip.name);
        }

        void StopOthers(AnimationState keep, PlayMode mode)
        {
            foreach (AnimationState s in m_States)
                if (s != keep && s.playing && (mode == PlayMode.StopAll || s.layer == keep.layer)) s.Halt();
        }

        bool PlayState(AnimationState s, PlayMode mode)
        {
            Advance();
            if (s == null) return false;
            StopOthers(s, mode);
            m_Queue.Clear();
            if (!s.playing) s.Start(AnimationState.Now, s.time);
            return true;
        }

        public bool Play() { return PlayState(DefaultState(), PlayMode.StopSameLayer); }
        public bool Play(PlayMode mode) { return PlayState(DefaultState(), mode); }
        public bool Play(string animation) { return PlayState(Find(animation), PlayMode.StopSameLayer); }
        public bool Play(string animation, PlayMode mode) { return PlayState(Find(animation), mode); }

        public bool Play(AnimationPlayMode mode) { return Play(clip != null ? clip.name : null, mode); }

        // The old play call: Stop plays at once, Queue after the playing states end, Mix alongside them.
        public bool Play(string animation, AnimationPlayMode mode)
        {
            Advance();
            AnimationState s = Find(animation);
            if (s == null) return false;
            switch (mode)
            {
                case AnimationPlayMode.Queue:
                    return PlayQueued(animation, QueueMode.CompleteOthers) != null;
                case AnimationPlayMode.Mix:
                    if (!s.playing) s.Start(AnimationState.Now, s.time);
                    return true;
                default:
                    return PlayState(s, PlayMode.StopAll);
            }
        }

        /// <summary>
        /// Starts the state at once, as Play does, where Unity fades it in and fades out the others
        /// over the fade length (0.3 seconds by default), which this stub ignores.
        /// </summary>
        public void CrossFade(string animation) { PlayState(Find(animation), PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength) { PlayState(Find(animation), PlayMode.StopSameLayer); }
        public void CrossFade(string animation, float fadeLength, PlayMode mode) { PlayState(Find(animation), mode); }

        public void Blend(string animation) { Blend(animation, 1f, 0.3f); }
        public void Blend(string animation, float targetWeight) { Blend(animation, targetWeight, 0.3f); }
        /// <summary>
        /// Sets the weight at once and ignores fadeLength, where Unity fades the weight toward
        /// targetWeight over that time.
        /// </summary>
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            Advance();
            AnimationState s = Find(animation);
            if (s == null) return;
            s.weight = targetWeight;
            if (!s.playing) s.Start(AnimationState.Now, s.time);
        }

        public AnimationState PlayQueued(string animation) { return PlayQueued(animation, QueueMode.CompleteOthers); }
        public AnimationState PlayQueued(string animation, QueueMode queue) { return PlayQueued(animation, queue, PlayMode.StopSameLayer); }
        /// <summary>
        /// Returns the state itself, whether it is started or queued, where Unity plays a new copy
        /// of the state and returns that copy.
        /// </summary>
        public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode)
        {
            Advance();
            AnimationState s = Find(animation);
            if (s == null) return null;
            if (queue == QueueMode.PlayNow || !isPlaying)
            {
                PlayState(s, mode);
                return s;
            }
            m_Queue.Add(s);
            return s;
        }

        public void Stop()
        {
            m_Queue.Clear();
            foreach (AnimationState s in m_States) s.Halt();
        }

        public void Stop(string name)
        {
            AnimationState s = Find(name);
            if (s != null) s.Halt();
        }

        public void Rewind()
        {
            foreach (AnimationState s in m_States) s.time = 0f;
        }

        public void Rewind(string name)
        {
            AnimationState s = Find(name);
            if (s != null) s.time = 0f;
        }

        // Nothing is posed by the stand-in.
        public void Sample() { Advance(); }
    }
}
