// Stand-in for Unity's UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode). Scenes are built by the
// builders registered with HostScenes (stand-in hook); loading is synchronous.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int s_NextHandle;
        public readonly int handle = ++s_NextHandle;
        public string name;
        public int buildIndex = -1;
        public bool loaded = true;
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }
        public int handle => m_Data?.handle ?? 0;
        public string name { get => m_Data?.name; set { if (m_Data != null) m_Data.name = value; } }
        /// <summary>
        /// The path is always built as Assets/Scenes/&lt;name&gt;.unity here; in Unity it is the
        /// scene asset's real path.
        /// </summary>
        public string path => m_Data == null ? "" : "Assets/Scenes/" + m_Data.name + ".unity";
        public int buildIndex => m_Data?.buildIndex ?? -1;
        public bool isLoaded => m_Data != null && m_Data.loaded;
        public bool IsValid() => m_Data != null;
        public int rootCount => GetRootGameObjects().Length;
        /// <summary>
        /// An unloaded scene still answers here (with no roots once they were destroyed); Unity
        /// throws ArgumentException for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => m_Data == null ? new GameObject[0] : SceneManager.RootsOf(m_Data).ToArray();
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene o) => m_Data == o.m_Data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active, s_Building, s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // The scene new GameObjects go to: the one being built, else the active one (a first scene is made on demand).
        internal static SceneData ActiveSceneData
        {
            get
            {
                if (s_Building != null) return s_Building;
                if (s_Active == null)
                {
                    s_Active = new SceneData { name = HostScenes.InitialSceneName, buildIndex = HostScenes.IndexOf(HostScenes.InitialSceneName) };
                    s_Loaded.Add(s_Active);
                }
                return s_Active;
            }
        }
        internal static SceneData DontDestroyOnLoadScene => s_DontDestroy ??= new SceneData { name = "DontDestroyOnLoad" };

        internal static IEnumerable<GameObject> RootsOf(SceneData data) =>
            Object.s_All.ToArray().OfType<GameObject>().Where(g => !g.m_Destroyed && g.m_Scene == data && g.transform.m_Parent == null);
        internal static IEnumerable<GameObject> AllRootObjects()
        {
            var scenes = new List<SceneData>(s_Loaded);
            if (s_DontDestroy != null) scenes.Add(s_DontDestroy);
            return Object.s_All.ToArray().OfType<GameObject>().Where(g => !g.m_Destroyed && g.m_Scene != null && scenes.Contains(g.m_Scene) && g.transform.m_Parent == null);
        }

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        internal static void ResetScenes()
        {
            s_Loaded.Clear();
            s_Active = s_Building = s_DontDestroy = null;
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(HostScenes.NameAt(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(HostScenes.NameAt(sceneBuildIndex), mode);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);

        static void Unload(SceneData data)
        {
            if (data == null || !s_Loaded.Contains(data)) return;
            foreach (var root in RootsOf(data).ToArray()) if (!root.m_Destroyed) root.DestroyNow();
            s_Loaded.Remove(data);
            data.loaded = false;
            if (s_Active == data) s_Active = s_Loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            var build = HostScenes.BuilderOf(sceneName);
            if (!HostScenes.IsRegistered(sceneName) && !HostScenes.AllowUnregistered)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            var old = s_Active;
            if (mode == LoadSceneMode.Single)
                foreach (var s in s_Loaded.ToArray()) Unload(s);
            var data = new SceneData { name = sceneName, buildIndex = HostScenes.IndexOf(sceneName) };
            s_Loaded.Add(data);
            if (mode == LoadSceneMode.Single || s_Active == null) s_Active = data;
            Time.s_LevelLoadTime = Time.time;
            var prevBuilding = s_Building;
            s_Building = data;
            try { build?.Invoke(new Scene(data)); }
            finally { s_Building = prevBuilding; }
            if (s_Active != old) activeSceneChanged?.Invoke(new Scene(old), new Scene(s_Active));
            sceneLoaded?.Invoke(new Scene(data), mode);
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.SceneManagement;

    // Host/test hook: the scenes "in the build", each with the code that builds its objects.
    public static class HostScenes
    {
        static readonly List<(string name, Action<Scene> build)> s_Scenes = new List<(string, Action<Scene>)>();
        // Name of the scene objects go to before any scene was loaded.
        public static string InitialSceneName { get; set; } = "Init";
        // When true, LoadScene of an unregistered name makes an empty scene instead of logging an error.
        public static bool AllowUnregistered { get; set; }

        public static void Register(string sceneName, Action<Scene> build)
        {
            int i = s_Scenes.FindIndex(s => s.name == sceneName);
            if (i >= 0) s_Scenes[i] = (sceneName, build); else s_Scenes.Add((sceneName, build));
        }
        public static bool IsRegistered(string sceneName) => s_Scenes.Any(s => s.name == sceneName);
        internal static int IndexOf(string name) => s_Scenes.FindIndex(s => s.name == name);
        internal static string NameAt(int index) => index >= 0 && index < s_Scenes.Count ? s_Scenes[index].name : "#" + index;
        internal static Action<Scene> BuilderOf(string name) => s_Scenes.FirstOrDefault(s => s.name == name).build;
    }
}
