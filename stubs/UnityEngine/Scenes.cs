// Stand-in for Unity's scene management: loaded scenes with names and paths, the build list,
// LoadScene creating a scene's contents (registered by the game stand-in) and firing sceneLoaded,
// unloading a scene with its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string name, path;
        public bool loaded;
    }

    public struct Scene
    {
        private readonly SceneData _data;
        internal Scene(SceneData data) { _data = data; }
        public string name => _data?.name;
        public string path => _data?.path;
        public bool isLoaded => _data != null && _data.loaded;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static readonly SceneData DontDestroyScene = new SceneData { name = "DontDestroyOnLoad", path = "", loaded = true };
        private static SceneData _active;

        // What each scene holds: run when the scene loads, so its objects belong to it and wake up.
        public static readonly Dictionary<string, Action> SceneContents = new Dictionary<string, Action>();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData ActiveScene
        {
            get
            {
                if (_active == null) { _active = new SceneData { name = "InitScene", path = "Assets/Scenes/InitScene.unity", loaded = true }; Loaded.Add(_active); }
                return _active;
            }
        }

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(Loaded[index]);

        // Takes a scene name, or a path for a scene outside the build list (as from an asset bundle).
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            string path = sceneName.Contains('/') ? sceneName
                : SceneUtility.BuildScenePaths.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == sceneName) ?? "Assets/Scenes/" + sceneName + ".unity";
            var data = new SceneData { name = Path.GetFileNameWithoutExtension(path), path = path, loaded = true };
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in Loaded.ToArray()) Unload(old);
                _active = data;
            }
            Loaded.Add(data);
            SceneData before = _active;
            _active = data;
            try { if (SceneContents.TryGetValue(data.name, out Action build)) build(); }
            finally { if (mode == LoadSceneMode.Additive) _active = before; }
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            SceneData data = Loaded.FirstOrDefault(s => s.name == sceneName);
            if (data == null) return null;
            Unload(data);
            return new AsyncOperation { isDone = true };
        }

        private static void Unload(SceneData data)
        {
            foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null && g.sceneData == data).ToArray()) Object.DestroyImmediate(go);
            data.loaded = false;
            Loaded.Remove(data);
            if (_active == data) _active = Loaded.FirstOrDefault();
        }
    }

    public static class SceneUtility
    {
        // The scenes in the build, by path.
        public static List<string> BuildScenePaths = new List<string>();
        public static int GetBuildIndexByScenePath(string scenePath) => scenePath == null ? -1 : BuildScenePaths.IndexOf(scenePath);
    }
}
