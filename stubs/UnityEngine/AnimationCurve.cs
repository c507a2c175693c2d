// Stand-in for the Unity engine: AnimationCurve and Keyframe, evaluated with cubic Hermite interpolation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public int tangentMode;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
            tangentMode = 0;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
            tangentMode = 0;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public WrapMode preWrapMode = WrapMode.ClampForever;
        public WrapMode postWrapMode = WrapMode.ClampForever;

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) SetKeys(keys);
        }

        void SetKeys(Keyframe[] keys)
        {
            m_Keys.Clear();
            m_Keys.AddRange(keys);
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set { SetKeys(value ?? new Keyframe[0]); }
        }

        public int length { get { return m_Keys.Count; } }

        public Keyframe this[int index] { get { return m_Keys[index]; } }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // This stub does not check for equal start and end times, so the slope divides by zero
            // here; Unity returns a one-key curve at the start instead.
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Equal start and end times give two keys at one time here; Unity returns a curve with
            // a single key at the start.
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        // Index of the new key, or -1 when a key at that time already exists.
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }

        // A key added by time and value gets smooth tangents, and so do its neighbours.
        public int AddKey(float time, float value)
        {
            int i = AddKey(new Keyframe(time, value));
            if (i < 0) return i;
            SmoothTangents(i, 0.5f);
            if (i > 0) SmoothTangents(i - 1, 0.5f);
            if (i + 1 < m_Keys.Count) SmoothTangents(i + 1, 0.5f);
            return i;
        }

        public int MoveKey(int index, Keyframe key)
        {
            if (index < 0 || index >= m_Keys.Count) throw new ArgumentOutOfRangeException("index");
            m_Keys.RemoveAt(index);
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) m_Keys[i] = key;
            else m_Keys.Insert(i, key);
            return i;
        }

        // Sets both tangents of the key to one slope: a blend of the slopes to its neighbours
        // (weight 0 takes the incoming slope only, 1 the outgoing, 0.5 their mean).
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_Keys.Count) return;
            Keyframe k = m_Keys[index];
            bool hasPrev = index > 0, hasNext = index < m_Keys.Count - 1;
            float slopeIn = 0f, slopeOut = 0f;
            if (hasPrev)
            {
                Keyframe p = m_Keys[index - 1];
                float dt = k.time - p.time;
                slopeIn = dt != 0f ? (k.value - p.value) / dt : 0f;
            }
            if (hasNext)
            {
                Keyframe n = m_Keys[index + 1];
                float dt = n.time - k.time;
                slopeOut = dt != 0f ? (n.value - k.value) / dt : 0f;
            }
            float tangent;
            if (hasPrev && hasNext) tangent = slopeIn + (slopeOut - slopeIn) * Mathf.Clamp01(weight);
            else if (hasPrev) tangent = slopeIn;
            else if (hasNext) tangent = slopeOut;
            else tangent = 0f;
            k.inTangent = tangent;
            k.outTangent = tangent;
            m_Keys[index] = k;
        }

        static float WrapTime(float time, float start, float end, WrapMode mode)
        {
            float len = end - start;
            if (len <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(time - start, len);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(time - start, len);
                default:
                    return Mathf.Clamp(time, start, end);
            }
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0) return 0f;
            if (count == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[count - 1].time;
            if (time < start) time = WrapTime(time, start, end, preWrapMode);
            else if (time > end) time = WrapTime(time, start, end, postWrapMode);

            int i = 0;
            while (i < count - 2 && time >= m_Keys[i + 1].time) i++;
            Keyframe k0 = m_Keys[i], k1 = m_Keys[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            float t = Mathf.Clamp01((time - k0.time) / dt);
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) return k0.value; // stepped curve
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * m0 + h01 * k1.value + h11 * m1;
        }
    }
}
