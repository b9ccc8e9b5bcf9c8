/*
 * Lazily yields renderers whose own GameObject is active, first from the explicit list, then from
 * the children of each configured object. The filter checks activeSelf only, so a renderer under
 * an inactive parent can still pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MeshFxTarget : MonoBehaviour
{
    [SerializeField] List<Renderer> renderers = new List<Renderer>();

    [SerializeField] List<GaoTarget> gameObjects = new List<GaoTarget>();

    public IEnumerable<Renderer> GetTargetRenderers()
    {
        foreach (var renderer in renderers)
        {
            if (renderer.gameObject.activeSelf)
                yield return renderer;
        }

        foreach (var gaoTarget in gameObjects)
        {
            foreach (var renderer in gaoTarget.gao.GetComponentsInChildren<Renderer>())
            {
                if (renderer.gameObject.activeSelf)
                {
                    yield return renderer;
                    // With this flag set, only the first active renderer found under that object
                    // is yielded before moving to the next entry.
                    if (gaoTarget.stopOnFirstRendererFound)
                        break;
                }
            }
        }
    }

    [Serializable]
    class GaoTarget
    {
        public GameObject gao;
        public bool stopOnFirstRendererFound;
    }
}
