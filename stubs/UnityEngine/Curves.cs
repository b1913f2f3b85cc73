// Stand-in for the engine's animation curves and keyframes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> m_keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) { m_keys.AddRange(keys); Sort(); } }
        void Sort() => m_keys.Sort((a, b) => a.time.CompareTo(b.time));
        public Keyframe[] keys { get { return m_keys.ToArray(); } set { m_keys.Clear(); if (value != null) m_keys.AddRange(value); Sort(); } }
        public int length => m_keys.Count;
        public Keyframe this[int index] => m_keys[index];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) { m_keys.Add(key); Sort(); return m_keys.IndexOf(key); }
        public void RemoveKey(int index) => m_keys.RemoveAt(index);
        public int MoveKey(int index, Keyframe key) { m_keys.RemoveAt(index); return AddKey(key); }

        // Cubic Hermite between neighbouring keys, clamped outside the key range.
        public float Evaluate(float t)
        {
            int n = m_keys.Count;
            if (n == 0) return 0f;
            if (t <= m_keys[0].time || n == 1) return m_keys[0].value;
            if (t >= m_keys[n - 1].time) return m_keys[n - 1].value;
            int i = 1;
            while (m_keys[i].time < t) i++;
            Keyframe a = m_keys[i - 1], b = m_keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tan = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, tan), new Keyframe(timeEnd, valueEnd, tan, 0));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            Color c = Color.white;
            var ck = colorKeys; var ak = alphaKeys;
            if (ck.Length > 0)
            {
                c = ck[0].color;
                for (int i = 1; i < ck.Length; i++)
                    if (t >= ck[i - 1].time) c = Color.Lerp(ck[i - 1].color, ck[i].color, ck[i].time > ck[i - 1].time ? (t - ck[i - 1].time) / (ck[i].time - ck[i - 1].time) : 1f);
            }
            if (ak.Length > 0)
            {
                float a = ak[0].alpha;
                for (int i = 1; i < ak.Length; i++)
                    if (t >= ak[i - 1].time) a = Mathf.Lerp(ak[i - 1].alpha, ak[i].alpha, ak[i].time > ak[i - 1].time ? (t - ak[i - 1].time) / (ak[i].time - ak[i - 1].time) : 1f);
                c.a = a;
            }
            return c;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
}
