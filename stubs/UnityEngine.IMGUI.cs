// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUISkin, GUIUtility,
// TextAnchor, FontStyle, ScaleMode), which can't be had here. The engine loop hands out the events
// (Event.current); GUI.matrix and groups place GUI points on the screen (GUIToScreenPoint); drawing draws
// nothing, as there is no renderer.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public partial struct Matrix4x4 { public float m00 => this[0, 0]; }

    public partial class GUIStyleState { public Color textColor { get; set; } = Color.black; }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyle() { }
        /// <summary>A copy, with its own copy of <c>normal</c>.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText;
        }
    }

    public partial class GUISkin : ScriptableObject { public GUIStyle label { get; set; } = new GUIStyle(); }

    public static partial class GUI
    {
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        /// <summary>Where the innermost open group starts, in GUI space before the matrix.</summary>
        internal static Vector2 groupOffset;
        static GUISkin skinValue;
        public static GUISkin skin { get => skinValue ? skinValue : skinValue = ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void BeginGroup(Rect position) { groups.Push(groupOffset); groupOffset += position.position; }
        public static void EndGroup() => groupOffset = groups.Count > 0 ? groups.Pop() : Vector2.zero;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public static partial class GUIUtility
    {
        /// <summary>A point in the current group (under GUI.matrix) in screen pixels, top-left origin.</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(GUI.groupOffset + guiPoint);
    }
}
