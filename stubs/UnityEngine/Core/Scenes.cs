// Stand-in for the Unity engine's scene management (not Unity itself): the host registers the
// build list with the code that builds each scene; LoadScene takes effect at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public string name { get; internal set; }
        public string path { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => handle != 0;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> buildList = new List<(string, Action)>();
        static Scene active;
        static int lastHandle;
        static int? pending;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Reset()
        {
            buildList.Clear();
            sceneLoaded = null;
            pending = null;
            active = new Scene { handle = ++lastHandle, name = "", path = "", buildIndex = -1 };
            UnityHost.DontDestroyScene = new Scene { handle = ++lastHandle, name = "DontDestroyOnLoad", path = "", buildIndex = -1 };
        }

        internal static void Register(string name, Action build) => buildList.Add((name, build));
        internal static int IndexOf(string nameOrPath)
            => buildList.FindIndex(s => s.name == nameOrPath || PathOf(buildList.IndexOf(s)) == nameOrPath);
        /// <summary>
        /// Every scene's path is built as Assets/Scenes/&lt;name&gt;.unity, whereas Unity uses the
        /// scene asset's real path from the build settings.
        /// </summary>
        static string PathOf(int index) => "Assets/Scenes/" + buildList[index].name + ".unity";

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildList.Count)
            {
                Debug.LogError("Cannot load scene: Invalid scene index " + sceneBuildIndex);
                return;
            }
            pending = sceneBuildIndex;
        }

        public static void LoadScene(string sceneName)
        {
            int index = IndexOf(sceneName);
            if (index < 0) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings"); return; }
            pending = index;
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            int index = pending.Value;
            pending = null;
            foreach (var go in UnityHost.RootObjects(active)) UnityHost.DestroyNow(go, true);
            active = new Scene { handle = ++lastHandle, name = buildList[index].name, path = PathOf(index), buildIndex = index };
            UnityHost.Build(buildList[index].build);
            // Every load replaces the active scene. There is no additive loading here, unlike
            // Unity's LoadScene with LoadSceneMode.Additive.
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    public static partial class UnityHost
    {
        internal static SceneManagement.Scene DontDestroyScene;
    }
}
