using UnityEngine;

namespace EVROLIN
{
    /// <summary>
    /// Holds information about how to create shader collections to include in game builds.
    /// </summary>
    [CreateAssetMenu(fileName = "ShaderCollectionManager", menuName = "Shining Legacy/Shader Collection Manager", order = 1)]
    public class ShaderCollectionManager : UnityEngine.ScriptableObject
    {
    }
}
