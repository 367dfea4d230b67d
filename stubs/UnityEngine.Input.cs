// Stand-in for the Unity engine's input and IMGUI events (Input, KeyCode, Event, EventType, Screen, Cursor,
// Debug), which can't be had here. The host sets the state: the mouse position, the screen size, and the
// events of each frame (handed to Engine.Frame), from which key and button states are derived.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, RightShift = 303, LeftControl = 306, RightControl = 305, LeftAlt = 308, RightAlt = 307,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed partial class Event
    {
        /// <summary>
        /// Unity gives null outside OnGUI; here there is always an event, a Layout one until the
        /// host assigns another.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static Vector3 lastMouse;
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        static Vector3 mouseDelta;
        internal static void BeginFrame(IEnumerable<Event> events)
        {
            down.Clear(); mouseScrollDelta = Vector2.zero; inputString = "";
            mouseDelta = mousePosition - lastMouse; lastMouse = mousePosition;
            foreach (var e in events)
            {
                var key = e.isMouse ? KeyCode.Mouse0 + e.button : e.keyCode;
                if (e.type == EventType.KeyDown || e.type == EventType.MouseDown) { if (held.Add(key)) down.Add(key); if (e.character != 0) inputString += e.character; }
                else if (e.type == EventType.KeyUp || e.type == EventType.MouseUp) held.Remove(key);
                else if (e.type == EventType.ScrollWheel) mouseScrollDelta += new Vector2(e.delta.x, -e.delta.y);
            }
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>"Mouse X"/"Mouse Y" follow the mouse's movement this frame; "Horizontal"/"Vertical" the WASD keys.</summary>
        public static float GetAxis(string axis) => axis switch
        {
            "Mouse X" => mouseDelta.x * 0.1f, "Mouse Y" => mouseDelta.y * 0.1f,
            "Horizontal" => (GetKey(KeyCode.D) ? 1 : 0) - (GetKey(KeyCode.A) ? 1 : 0),
            "Vertical" => (GetKey(KeyCode.W) ? 1 : 0) - (GetKey(KeyCode.S) ? 1 : 0),
            "Mouse ScrollWheel" => mouseScrollDelta.y * 0.1f, _ => 0f,
        };
    }

    public static partial class Screen
    {
        /// <summary>
        /// Read-only in Unity, where they report the real window size; here the host sets them,
        /// starting at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        /// <summary>
        /// Only stores the value; Unity would also lock or confine the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
    }

    public static partial class Debug
    {
        /// <summary>
        /// Writes to standard output instead of Unity's console and log file, prefixing warnings,
        /// errors and exceptions.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}
