// Stand-in for Unity's UnityEngine.SceneManagement: there are no scene files here, so a load
// unloads what it must and ends with nothing added.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name { get { return sceneName; } }
        public bool isLoaded { get { return SceneManager.loaded.Contains(sceneName); } }
        /// <summary>
        /// Here validity only means the name is not null, whether or not a scene of that name
        /// exists or is loaded.
        /// </summary>
        public bool IsValid() { return sceneName != null; }
    }

    public static class SceneManager
    {
        internal const string DontDestroyOnLoadScene = "DontDestroyOnLoad";
        internal static string activeSceneName = "Main";
        internal static readonly List<string> loaded = new List<string> { "Main" };

        public static int sceneCount { get { return loaded.Count; } }

        public static Scene GetActiveScene() { return new Scene(activeSceneName); }

        public static void LoadScene(string sceneName) { LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { LoadSceneAsync(sceneName, mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        // The load happens at the start of the next frame, as in Unity.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation operation = new AsyncOperation();
            EngineHost.AtNextFrameStart(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject go in EngineHost.gameObjects.ToArray())
                    {
                        if (!go.destroyed && go.transform.parent == null && go.sceneName != DontDestroyOnLoadScene && !go.isAsset) Object.DestroyImmediate(go);
                    }
                    loaded.Clear();
                    activeSceneName = sceneName;
                }
                if (!loaded.Contains(sceneName)) loaded.Add(sceneName);
                operation.Complete();
            });
            return operation;
        }

        /// <summary>
        /// The unload always goes ahead, even for the only loaded scene, and the active name stays
        /// as it was; Unity refuses to unload the last loaded scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            AsyncOperation operation = new AsyncOperation();
            EngineHost.AtNextFrameStart(() =>
            {
                foreach (GameObject go in EngineHost.gameObjects.ToArray())
                {
                    if (!go.destroyed && go.transform.parent == null && string.Equals(go.sceneName, sceneName, System.StringComparison.OrdinalIgnoreCase)) Object.DestroyImmediate(go);
                }
                loaded.RemoveAll(s => string.Equals(s, sceneName, System.StringComparison.OrdinalIgnoreCase));
                operation.Complete();
            });
            return operation;
        }
    }
}
