/*
 * Builds map tiles from a biome's top, bottom and decor prefab lists and hands them out. When an
 * IPrefabPools is supplied, tiles come from an ObjectPool created on first use and parts come from
 * the prefab pools. Otherwise both are instantiated directly. ReleaseTile pools or destroys each
 * tile accordingly. The optional out flag tells the caller whether any part came from a pool that
 * was not yet warm.
 */
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.SceneManagement;

namespace EVROLIN.WorldMap
{
    public class TilesProvider
    {
        private IObjectPool<Tile>? tilesPool;
        private readonly IPrefabPools? prefabPools;
        /// <summary>
        /// Reused buffer: the tile's children are gathered here first, so enumeration of
        /// tile.transform finishes before any part is returned.
        /// </summary>
        private readonly System.Collections.Generic.List<PoolablePrefab> prefabsToRelease = new();

        public TilesProvider(IPrefabPools? prefabPools = null)
        {
            this.prefabPools = prefabPools;
        }

        public Tile CreateTile(Biome biome, System.Random randomGenerator, float bottomPartYScale = 1.0f)
            => CreateTile(biome, randomGenerator, out _, bottomPartYScale);

        public Tile CreateTile(Biome biome, System.Random randomGenerator, out bool outTakenFromColdPool, float bottomPartYScale = 1.0f)
        {
            var takenFromColdPool = false;

            // Sets the cold-pool flag when any part's pool is not warm. It zeroes the local
            // position and rotation before Randomize, because the randomizer adds its offset to
            // the current local position.
            GameObject AddPart(Tile tile, GameObject prefab, System.Random l)
            {
                if (prefabPools != null && !prefabPools.IsPoolWarm(prefab))
                {
                    takenFromColdPool = true;
                }

                var gao = prefabPools != null
                        ? prefabPools.GetFromPool(prefab, false)
                        : Object.Instantiate(prefab);

                gao.transform.parent = tile.transform;
                gao.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

                if (gao.TryGetComponent<TileRandomizer>(out var randomizer))
                {
                    randomizer.Randomize(l);
                }

                return gao;
            }

            Tile tile;

            if (prefabPools != null)
            {
                // The pool is created with collection checking, no preallocation and a maximum of
                // 10000 retained tiles. Releases beyond that maximum go to OnDestroyPoolTile.
                tilesPool ??= new ObjectPool<Tile>(CreatePooledTile, OnTakeTileFromPool, OnReturnTileToPool, OnDestroyPoolTile, true, 0, 10000);
                tile = tilesPool.Get();
            }
            else
            {
                tile = CreatePooledTile();
            }

            if (biome.tilesTop.Count > 0)
            {
                var topPrefab = biome.tilesTop[randomGenerator.Next(biome.tilesTop.Count)];
                tile.topPart = AddPart(tile, topPrefab, randomGenerator);
            }

            // Drawing one seed keeps the main generator's sequence the same whether or not bottom
            // and decor parts are created, and whatever they consume.
            var randomGeneratorForLowParts = new System.Random(randomGenerator.Next());

            // A scale of zero or less skips both the bottom and decor parts.
            if (bottomPartYScale > 0.0f)
            {
                if (biome.tilesBottom.Count > 0)
                {
                    var bottomPrefab = biome.tilesBottom[randomGeneratorForLowParts.Next(biome.tilesBottom.Count)];
                    tile.bottomPart = AddPart(tile, bottomPrefab, randomGeneratorForLowParts);
                    // Overwrites any scale the part's randomizer chose, keeping x and z at 1.
                    tile.bottomPart.transform.localScale = new Vector3(1.0f, bottomPartYScale, 1.0f);

                    if (bottomPartYScale > 1.0f)
                    {
                        // Drops the stretched part by half its extra height. For example, a y
                        // scale of 3 moves it down by 1.
                        var correctedY = (bottomPartYScale - 1.0f) * 0.5f * Vector3.up;
                        tile.bottomPart.transform.localPosition -= correctedY;
                    }
                }

                if (biome.tilesDecor.Count > 0 && Helpers.Random.Chances(randomGeneratorForLowParts, biome.chancesOfDecor))
                {
                    var decorPrefab = biome.tilesDecor[randomGeneratorForLowParts.Next(biome.tilesDecor.Count)];
                    tile.decorPart = AddPart(tile, decorPrefab, randomGeneratorForLowParts);
                }
            }

            outTakenFromColdPool = takenFromColdPool;

            return tile;
        }

        public void ReleaseTile(Tile tile)
        {
            if (tilesPool != null)
            {
                tilesPool.Release(tile);
            }
            else
            {
                // Without a pool, a released tile is destroyed together with its parts.
                GaoHelpers.DestroyGao(tile);
            }
        }

        private Tile CreatePooledTile() => new GameObject("Tile").AddComponent<Tile>();

        private void OnReturnTileToPool(Tile tile)
        {
            // Return pooled oponents to pool
            prefabsToRelease.Clear();

            foreach (Transform gao in tile.transform)
            {
                // Only children carrying PoolablePrefab go back to their pools, and any other
                // children stay parented to the pooled tile.
                if (gao.TryGetComponent<PoolablePrefab>(out var poolablePrefab))
                {
                    prefabsToRelease.Add(poolablePrefab);
                }
            }

            foreach (var poolablePrefabs in prefabsToRelease)
            {
                poolablePrefabs.ReturnToPool();
            }

            tile.topPart = null;
            tile.bottomPart = null;
            tile.decorPart = null;

            tile.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            tile.gameObject.SetActive(false);
        }

        private void OnTakeTileFromPool(Tile tile)
        {
            tile.gameObject.SetActive(true);
        }

        private void OnDestroyPoolTile(Tile tile)
        {
            // The warning is logged only while the active scene is loaded, but the tile is
            // destroyed either way.
            if (SceneManager.GetActiveScene().isLoaded)
            {
                Debug.LogWarning("The Tile pool has reached its maximum capacity, please consider increasing it");
            }

            GaoHelpers.DestroyGao(tile);
        }
    }
}
