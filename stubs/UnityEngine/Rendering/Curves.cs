// Stand-in for Unity's Gradient, AnimationCurve and Keyframe: keys kept and evaluated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = Sorted(colorKeys, k => k.time);
            alphas = Sorted(alphaKeys, k => k.time);
        }

        public Color Evaluate(float time)
        {
            Color c = Blend(colors, time, k => k.time, k => k.color, Color.LerpUnclamped, Color.white);
            c.a = Blend(alphas, time, k => k.time, k => k.alpha, (a, b, t) => a + (b - a) * t, 1f);
            return c;
        }

        private T Blend<K, T>(K[] keys, float time, Func<K, float> at, Func<K, T> value, Func<T, T, float, T> lerp, T fallback)
        {
            if (keys.Length == 0) return fallback;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > at(keys[i])) continue;
                float span = at(keys[i]) - at(keys[i - 1]);
                return lerp(value(keys[i - 1]), value(keys[i]), span <= 0f ? 1f : (time - at(keys[i - 1])) / span);
            }
            return value(keys[keys.Length - 1]);
        }

        private static K[] Sorted<K>(K[] keys, Func<K, float> at) { return (keys ?? new K[0]).OrderBy(at).ToArray(); }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private List<Keyframe> keyList = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public AnimationCurve() { }

        public Keyframe[] keys { get { return keyList.ToArray(); } set { keyList = (value ?? new Keyframe[0]).OrderBy(k => k.time).ToList(); } }
        public int length { get { return keyList.Count; } }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // When the two times are equal, this builds two keys with a zero slope. Unity instead
            // returns a curve with a single key at timeStart.
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        // Cubic Hermite between the surrounding keys, clamped outside the first and last key.
        public float Evaluate(float time)
        {
            if (keyList.Count == 0) return 0f;
            if (time <= keyList[0].time) return keyList[0].value;
            Keyframe last = keyList[keyList.Count - 1];
            if (time >= last.time) return last.value;
            for (int i = 1; i < keyList.Count; i++)
            {
                Keyframe b = keyList[i];
                if (time > b.time) continue;
                Keyframe a = keyList[i - 1];
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                // An infinite tangent enters this Hermite sum and gives an infinite or NaN value
                // between the keys. Unity treats an infinite tangent as a step and holds the
                // earlier key's value.
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                     + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return last.value;
        }
    }
}
