// Stand-in for Ultimate Clean GUI Pack (UltimateClean): a component that loads its scene when asked.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateClean
{
    public class SceneTransition : MonoBehaviour
    {
        [SerializeField] private string scene;

        public void PerformTransition() => SceneManager.LoadScene(scene);
    }
}
