// Stand-in for the Unity engine (not the real engine): Input reads a key/button/axis/mouse state that the host sets.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45,
        Period = 46, Slash = 47, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6,
        JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13,
        JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        // Held states set by the host; Down/Up are the edges seen since the previous frame (a press and release
        // between two frames still counts as both).
        sealed class States<TKey>
        {
            readonly HashSet<TKey> m_Held = new HashSet<TKey>();
            HashSet<TKey> m_Pressed = new HashSet<TKey>(), m_Released = new HashSet<TKey>();
            public HashSet<TKey> Down = new HashSet<TKey>(), Up = new HashSet<TKey>();

            public void Set(TKey key, bool down)
            {
                if (down ? m_Held.Add(key) : m_Held.Remove(key)) (down ? m_Pressed : m_Released).Add(key);
            }
            public bool Held(TKey key) => m_Held.Contains(key);
            public bool AnyHeld => m_Held.Count > 0;
            public void BeginFrame()
            {
                Down = m_Pressed; Up = m_Released;
                m_Pressed = new HashSet<TKey>(); m_Released = new HashSet<TKey>();
            }
        }

        static States<KeyCode> s_Keys = new States<KeyCode>();
        static States<string> s_Buttons = new States<string>();
        static States<int> s_Mouse = new States<int>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static readonly StringBuilder s_PendingString = new StringBuilder();
        static Touch[] s_Touches = new Touch[0];
        static string[] s_Joysticks = new string[0];

        // ---- host setters ----
        public static void SetKey(KeyCode key, bool down) => s_Keys.Set(key, down);
        public static void SetButton(string name, bool down) => s_Buttons.Set(name, down);
        public static void SetAxis(string name, float value) => s_Axes[name] = value;
        public static void SetMouseButton(int button, bool down) => s_Mouse.Set(button, down);
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetInputString(string typed) => s_PendingString.Append(typed);
        public static void SetTouches(params Touch[] touches) => s_Touches = touches ?? new Touch[0];
        public static void SetJoystickNames(params string[] names) => s_Joysticks = names ?? new string[0];

        // ---- queries ----
        public static Vector3 mousePosition { get; private set; }
        /// <summary>
        /// Always true here; Unity reports whether a mouse device is actually detected.
        /// </summary>
        public static bool mousePresent => true;
        public static string inputString { get; private set; } = "";
        public static bool anyKey => s_Keys.AnyHeld || s_Mouse.AnyHeld || s_Buttons.AnyHeld;
        public static bool anyKeyDown => s_Keys.Down.Count > 0 || s_Mouse.Down.Count > 0 || s_Buttons.Down.Count > 0;
        public static Touch[] touches => (Touch[])s_Touches.Clone();
        public static int touchCount => s_Touches.Length;
        public static string[] GetJoystickNames() => (string[])s_Joysticks.Clone();

        public static bool GetKey(KeyCode key) => s_Keys.Held(key);
        public static bool GetKeyDown(KeyCode key) => s_Keys.Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Keys.Up.Contains(key);
        /// <summary>
        /// An unknown key name gives false here; Unity throws an ArgumentException for it.
        /// </summary>
        public static bool GetKeyDown(string name)
        {
            foreach (KeyCode k in s_Keys.Down) if (KeyName(k) == name) return true;
            return false;
        }

        /// <summary>
        /// An unknown button name gives false here and in the Down/Up queries below; Unity throws
        /// an ArgumentException for a button not set up in the Input Manager.
        /// </summary>
        public static bool GetButton(string name) => s_Buttons.Held(name);
        public static bool GetButtonDown(string name) => s_Buttons.Down.Contains(name);
        public static bool GetButtonUp(string name) => s_Buttons.Up.Contains(name);
        /// <summary>
        /// An axis the host never set reads 0 here; Unity throws for an axis not set up in the
        /// Input Manager, and applies sensitivity and gravity smoothing to the value.
        /// </summary>
        public static float GetAxis(string name) => s_Axes.TryGetValue(name, out float v) ? v : 0f;
        /// <summary>
        /// Gives the same unsmoothed value as GetAxis; in Unity only GetAxisRaw skips the
        /// smoothing.
        /// </summary>
        public static float GetAxisRaw(string name) => GetAxis(name);
        public static bool GetMouseButton(int button) => s_Mouse.Held(button);
        public static bool GetMouseButtonDown(int button) => s_Mouse.Down.Contains(button);
        public static bool GetMouseButtonUp(int button) => s_Mouse.Up.Contains(button);

        // Unity's key names: "a", "1", "space", "up", "left shift", "joystick button 3", "mouse 0".
        static string KeyName(KeyCode k)
        {
            string s = k.ToString();
            if (s.StartsWith("Alpha")) return s.Substring(5);
            if (s.StartsWith("JoystickButton")) return "joystick button " + s.Substring(14);
            if (s.StartsWith("Mouse")) return "mouse " + s.Substring(5);
            if (s.EndsWith("Arrow")) return s.Substring(0, s.Length - 5).ToLowerInvariant();
            var sb = new StringBuilder();
            foreach (char c in s.Replace("Control", "Ctrl"))
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        internal static void BeginFrame()
        {
            s_Keys.BeginFrame();
            s_Buttons.BeginFrame();
            s_Mouse.BeginFrame();
            inputString = s_PendingString.ToString();
            s_PendingString.Clear();
        }

        internal static void Reset()
        {
            s_Keys = new States<KeyCode>();
            s_Buttons = new States<string>();
            s_Mouse = new States<int>();
            s_Axes.Clear();
            s_PendingString.Clear();
            inputString = "";
            s_Touches = new Touch[0];
            s_Joysticks = new string[0];
            mousePosition = default;
        }
    }
}
