// Stand-in for Unity's UnityEngine.SceneManagement: the active scene and the sceneLoaded event. No scene is
// loaded until the host (playing the game) calls LoadScene, which makes the named scene active and raises
// sceneLoaded.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }
        public bool isLoaded => handle != 0;

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static Scene s_active;
        static int s_handles;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;

        /// <summary>The scene a game object is in (for GameObject.scene): none for a bundle's prefab, the
        /// DontDestroyOnLoad scene for one kept across loads, else the active scene.</summary>
        internal static Scene SceneOf(GameObject go)
        {
            GameObject root = go.transform.root.gameObject;
            return AssetBundle.PrefabHolders.Contains(root) ? default : root.DontDestroy ? new Scene("DontDestroyOnLoad", -1) : s_active;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            s_active = new Scene(sceneName, ++s_handles);
            sceneLoaded?.Invoke(s_active, mode);
        }
    }
}
