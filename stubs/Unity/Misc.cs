// Stand-in for small UnityEngine pieces (Screen, Cursor, CursorLockMode, AnimationCurve, Keyframe, TextAnchor) and
// the UnityEngine.SceneManagement namespace: plain values so the plug-in runs outside Unity.
using System;

namespace UnityEngine
{
    // A fixed 1920x1080 screen.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // Holds what was set.
    public static class Cursor
    {
        static Cursor() { StandIn.ResetHooks += () => { lockState = CursorLockMode.None; visible = true; }; }

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }

    // Piecewise linear between the keys (sorted by time), held constant before the first and after the last.
    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float span = b.time - a.time;
                return span <= 0f ? b.value : a.value + (b.value - a.value) * ((time - a.time) / span);
            }
            return keys[keys.Length - 1].value;
        }
    }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
}

namespace UnityEngine.SceneManagement
{
    // Empty: src only has `using UnityEngine.SceneManagement;`, and a namespace needs one type to exist.
    public static class SceneManager { }
}
