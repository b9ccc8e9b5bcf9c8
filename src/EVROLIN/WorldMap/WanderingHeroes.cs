using System.Collections.Generic;
using UnityEngine;

namespace EVROLIN.WorldMap
{
    /// <summary>
    /// Holds a hero list that serves two purposes: it is enumerated as dispatch content, and it
    /// supplies GetRandomHero, which picks a listed hero not already present. Exclusion maps each
    /// given instance to the prefab it was pooled from and compares that prefab with the listed
    /// heroes' GameObjects, so the list entries must be the prefabs themselves. The pick uses
    /// UnityEngine.Random rather than a dispatch seed, and the method returns null when every hero
    /// is excluded.
    /// </summary>
    [CreateAssetMenu(fileName = "WanderingHeroes", menuName = "Shining Legacy/WorldMap/ContentDipatch/WanderingHeroes", order = 1)]
    public class WanderingHeroes : DispatchConfigBase
    {
        public List<Hero> heroes;

        public override IEnumerable<UnityEngine.Object> EnumerateContentToDispatch()
        {
            foreach (var hero in heroes)
            {
                yield return hero;
            }
        }

        public Hero GetRandomHero(List<Hero> heroesToExclude)
        {
            List<GameObject> heroPrefabsToExclude = new List<GameObject>(heroesToExclude.Count);

            foreach (var heroToExclude in heroesToExclude)
            {
                // Each excluded hero is expected to carry a PoolablePrefab pointing back to its
                // source prefab.
                var heroPrefab = heroToExclude.GetComponent<PoolablePrefab>().originalPrefab;
                heroPrefabsToExclude.Add(heroPrefab);
            }

            var availableHeroes = new List<Hero>(heroes.Count);
            
            foreach (var hero in heroes)
            {
                if (!heroPrefabsToExclude.Contains(hero.gameObject))
                    availableHeroes.Add(hero);
            }
            
            if (availableHeroes.Count > 0)
                return availableHeroes[UnityEngine.Random.Range(0, availableHeroes.Count)];

            return null;
        }
    }
}
