// Stand-in for the Unity engine's small static services (not Unity itself): Debug, Application,
// Cursor, Gizmos (drawing is the editor's: nothing is drawn) and LayerMask with its layer names.
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// With no LogWriter set, messages are dropped. The context overloads ignore their object,
        /// which Unity uses to point at that object in the editor.
        /// </summary>
        public static void Log(object message) => UnityHost.LogWriter?.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => UnityHost.LogWriter?.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => UnityHost.LogWriter?.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public static class Application
    {
        static string dataPath;
        public static bool isPlaying { get; internal set; }
        public static void Quit()
        {
            // Only a flag is set and a line logged. Unity's player shuts down, while in the editor
            // the call is ignored.
            UnityHost.QuitRequested = true;
            Debug.Log("Application.Quit");
        }
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManager.IndexOf(levelName) >= 0;
        /// <summary>A real writable folder (per process unless the host sets UnityHost.PersistentDataPath).</summary>
        public static string persistentDataPath
        {
            get
            {
                dataPath ??= UnityHost.PersistentDataPath ?? Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId);
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
        }
        internal static void ResetPath() => dataPath = null;
    }

    public static partial class UnityHost
    {
        public static string PersistentDataPath;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        /// <summary>
        /// Cursor settings are only stored here; nothing is locked, confined or hidden as it is in
        /// Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
        /// <summary>Stand-in only: the project's layer names, as its tag manager holds them.</summary>
        public static void DefineLayer(int layer, string name) => names[layer] = name;
        internal static void ResetNames()
        {
            Array.Clear(names, 0, names.Length);
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        }
    }
}
