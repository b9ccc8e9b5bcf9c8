/*
 * A Unity asset that holds a list of monsters and offers random or index-based picks, plus the
 * highest and lowest challenge in the list. Its shader-variant callback does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using EVROLIN;

namespace Battle
{
    [CreateAssetMenu(fileName = "Monsters Collection", menuName = "Shining Legacy/Monsters Collection")]
    public class MonstersCollection : ScriptableObject, IShaderVariantProvider
    {
        public List<Monster> monsters = new List<Monster>();
        
        public Monster GetRandomMonster()
        {
            if (monsters.Count == 0)
                return null;
            // The int overload of Range excludes its upper bound, so the index runs from 0 to
            // Count-1.
            return monsters[UnityEngine.Random.Range(0, monsters.Count)];
        }

        public Monster GetMonster(int i)
        {
            // The index wraps around. With 4 monsters, i = 5 picks index 1.
            return monsters[(i) % monsters.Count];
        }

        /// <summary>
        /// Starts at 0, so an empty list, or one with no positive challenge, returns 0.
        /// </summary>
        public int GetMaximumMonsterChallenge()
        {
            int challenge = 0;
            foreach (var monster in monsters)
            {
                if (monster.Challenge > challenge)
                    challenge = monster.Challenge;
            }

            return challenge;
        }
        
        public int GetMinimumMonsterChallenge()
        {
            int challenge = int.MaxValue;
            foreach (var monster in monsters)
            {
                // Monsters flagged DontSpawnAlone are left out of the minimum.
                if (monster.Challenge < challenge && !monster.DontSpawnAlone)
                    challenge = monster.Challenge;
            }

            // If no monster qualified, the sentinel is still int.MaxValue and is turned into 0.
            if (challenge == int.MaxValue)
                return 0;

            return challenge;
        }

        public void CollectShaderVariants(Action<ShaderVariantCollection.ShaderVariant> callback)
        {
        }
    }
}
