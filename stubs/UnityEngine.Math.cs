// Stand-in for the Unity engine's math types (UnityEngine.Mathf), which can't be had here:
// the members the mod calls, computed for real.
namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)System.Math.PI, Rad2Deg = 180f / PI, Deg2Rad = PI / 180f, Epsilon = float.Epsilon;
        public static float Abs(float v) => System.Math.Abs(v);
        public static int Abs(int v) => System.Math.Abs(v);
        public static float Atan2(float y, float x) => (float)System.Math.Atan2(y, x);
        public static float Ceil(float v) => (float)System.Math.Ceiling(v);
        public static int CeilToInt(float v) => (int)System.Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)System.Math.Floor(v);
        public static float Round(float v) => (float)System.Math.Round(v, System.MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)System.Math.Round(v, System.MidpointRounding.ToEven);
        public static float Exp(float v) => (float)System.Math.Exp(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] v) { var m = v[0]; foreach (var x in v) m = Max(m, x); return m; }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float Floor(float v) => (float)System.Math.Floor(v);
    }
}
