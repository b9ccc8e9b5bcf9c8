/*
 * Abstract asset type that exposes a prefab list through Prefabs, so single lists and groups of
 * lists can be used interchangeably.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace EVROLIN.WorldMap
{
    public abstract class PrefabsListBase : ScriptableObject, IShaderVariantProvider
    {
        public abstract IList<GameObject> Prefabs();

        public void CollectShaderVariants(System.Action<ShaderVariantCollection.ShaderVariant> callback)
        {
        }
    }
}
