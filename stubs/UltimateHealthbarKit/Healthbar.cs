// Stand-in for Ultimate Healthbar Kit (UltimateHealthbarKit): healthbars that keep the values set on them, handed out from a pool.
using System.Collections.Generic;
using UnityEngine;

namespace UltimateHealthbarKit
{
    public class Healthbar : MonoBehaviour
    {
        public Transform Target { get; internal set; }
        public float Health { get; private set; }
        public float MaxHealth { get; private set; }
        public float Armor { get; private set; }
        public float MaxArmor { get; private set; }
        public int Level { get; private set; }
        public int CustomIndex { get; private set; }

        public void SetHealth(float health, float maxHealth)
        {
            Health = health;
            MaxHealth = maxHealth;
        }

        public void SetArmor(float armor, float maxArmor)
        {
            Armor = armor;
            MaxArmor = maxArmor;
        }

        public void SetLevel(int level) => Level = level;

        public void SetCustomIndex(int index) => CustomIndex = index;
    }

    public static class HealthbarManager
    {
        private static readonly Stack<Healthbar> pool = new();

        /// <summary>A healthbar for the target: a pooled one if any, else a new object.</summary>
        public static Healthbar GetHealthbar(Transform target)
        {
            Healthbar healthbar = null;
            while (healthbar == null && pool.Count > 0) healthbar = pool.Pop();
            if (healthbar == null) healthbar = new GameObject("Healthbar").AddComponent<Healthbar>();
            healthbar.Target = target;
            healthbar.gameObject.SetActive(true);
            return healthbar;
        }

        public static void ReturnHealthbar(Healthbar healthbar)
        {
            healthbar.Target = null;
            healthbar.gameObject.SetActive(false);
            pool.Push(healthbar);
        }
    }
}
