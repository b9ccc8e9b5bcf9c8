/*
 * Holds one world-map biome's tile prefabs and weighted dressing lists as an asset created from
 * the editor menu. Tile prefabs come from three lists, and dressing is picked per tile by
 * cumulative percentages. WarmUp pre-fills prefab pools with every tile and dressing prefab. The
 * private percent helpers report whether the summed dressing chances go above 75 or 100 percent.
 */
using System.Collections.Generic;
using Helpers;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    [CreateAssetMenu(fileName = "Biome", menuName = "Shining Legacy/WorldMap/Biome", order = 1)]
    public class Biome : ScriptableObject, IShaderVariantProvider
    {
        private const string tilesGroup = "Tiles";
        private const string dressingGroup = "Dressing";

        [System.Serializable]
        private class Dressing
        {
            public PrefabsListBase prefabsList;
            public float chancesOfSpawn;
        }

        public Color biomeColor;

        public float tileSize = 2f;
        public List<GameObject> tilesTop;
        public List<GameObject> tilesBottom;
        public List<GameObject> tilesDecor;

        [SerializeField] private List<Dressing> dressings = new List<Dressing>();
        public float chancesOfDecor = 100f;

        /// <summary>
        /// Sums chancesOfSpawn over all dressings, giving 0 when the list is empty.
        /// </summary>
        private float ComputeTotalDressingPercent()
        {
            float totalDressingPercent = 0f;
            foreach (Dressing dressing in dressings)
            {
                totalDressingPercent += dressing.chancesOfSpawn;
            }

            return totalDressingPercent;
        }

        private string ComputeTotalDressingPercentInfoBox()
        {
            return $"Each tile of this Biome has {ComputeTotalDressingPercent():0.0}% chances of having dressing spawn on it";
        }

        private bool IsError()
        {
            return ComputeTotalDressingPercent() > 100f;
        }

        /// <summary>
        /// True only in the band above 75 and up to 100, so exactly one of the error, warning and
        /// info checks holds.
        /// </summary>
        private bool IsWarning()
        {
            return (ComputeTotalDressingPercent() > 75f && !IsError());
        }

        private bool IsInfo()
        {
            return (!IsWarning() && !IsError());
        }

        /// <summary>
        /// Picks by cumulative percentage: with chances 30 and 20, a value of 45 is not under the
        /// first bound (30) but is under the second (50), so the second list is returned. Values of
        /// 50 or more return null, meaning no dressing. A chosen list with no prefabs also yields
        /// null.
        /// </summary>
        public PrefabsListBase GetRandomDressingsList(System.Random random)
        {
            float value = Helpers.Random.RandomRange(random, 0, 100);
            float accPercent = 0f;
            foreach (Dressing dressing in dressings)
            {
                if (value < dressing.chancesOfSpawn + accPercent)
                {
                    return dressing.prefabsList.Prefabs().Count > 0 ? dressing.prefabsList : null;
                }
                accPercent += dressing.chancesOfSpawn;
            }

            return null;
        }

        public IEnumerable<GameObject> AllTilePrefabs()
        {
            foreach (GameObject gao in tilesTop)
                yield return gao;
            foreach (GameObject gao in tilesBottom)
                yield return gao;
            foreach (GameObject gao in tilesDecor)
                yield return gao;
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp; so every prefab is still warmed after a failure; the
        /// result is true only if all pools reported success.
        /// </summary>
        public bool WarmUp(IPrefabPools prefabPools)
        {
            bool completed = true;
            foreach (GameObject gao in AllTilePrefabs())
            {
                completed &= prefabPools.WarmUpPool(gao);
            }

            foreach (Dressing dressing in dressings)
            {
                foreach (GameObject gao in dressing.prefabsList.Prefabs())
                {
                    completed &= prefabPools.WarmUpPool(gao);
                }
            }

            return completed;
        }

        public void CollectShaderVariants(System.Action<ShaderVariantCollection.ShaderVariant> callback)
        {
        }
    }
}
