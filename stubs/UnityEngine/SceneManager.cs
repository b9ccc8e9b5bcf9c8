// Stand-in for UnityEngine.SceneManagement: the one scene holds every root object created at run time.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool valid;
        public string name => valid ? "Game" : null;
        public bool isLoaded => valid;
        public GameObject[] GetRootGameObjects() => valid ? SceneManager.roots.Where(g => !g.destroyed).ToArray() : new GameObject[0];
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        public static Scene GetActiveScene() => new Scene { valid = true };
        /// <summary>Scenes are not written: logs only.</summary>
        public static void LoadScene(string sceneName) => Debug.Log($"SceneManager.LoadScene({sceneName}) ignored: scenes are built in code");
    }
}
