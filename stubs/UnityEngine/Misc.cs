// Stand-in for UnityEngine's Application, Debug, Input/KeyCode and UnityEngine.SceneManagement (no scene files: LoadScene only renames the active scene).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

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
            Console.Error.WriteLine(text);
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
        // The letters and digits stay whole, so a player may bind any of them in the .cfg.
        None = 0, Tab = 9, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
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
