// Stand-in for UnityEngine's Application, Debug, Input/KeyCode and UnityEngine.SceneManagement (no scene files: LoadScene only renames the active scene).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static void Quit() => Engine.QuitRequested = true;
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            string text = exception.GetType().FullName + ": " + exception.Message;
            Console.Error.WriteLine(text + Environment.NewLine + exception.StackTrace);
            Application.Raise(text, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.WriteLine(text); else Console.Error.WriteLine(text);
            Application.Raise(text, "", type);
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>(), s_pendingUp = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Host-facing: the key goes down at the start of the next frame and stays held until Release.
        public static void Press(KeyCode key) { s_pendingDown.Add(key); s_pendingUp.Remove(key); }
        // Host-facing: the key comes up at the start of the next frame.
        public static void Release(KeyCode key) { s_pendingUp.Add(key); }

        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (KeyCode k in s_pendingDown) if (s_held.Add(k)) s_down.Add(k);
            foreach (KeyCode k in s_pendingUp) s_held.Remove(k);
            s_pendingDown.Clear(); s_pendingUp.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}

namespace UnityEngine.SceneManagement
{

    public struct Scene
    {
        internal string m_name;
        public string name => m_name;
    }

    public static class SceneManager
    {
        static Scene s_active = new Scene { m_name = "start" };
        public static Scene GetActiveScene() => s_active;
        // Host-facing: no scene file is loaded; the game stand-in creates the scene's objects itself.
        public static void LoadScene(string sceneName)
        {
            s_active = new Scene { m_name = sceneName };
        }
    }
}
