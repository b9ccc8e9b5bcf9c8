/*
 * Keeps the progress that outlives a single run: the ids of cards seen and played, unlocked
 * starting weapons with their loadout, the total of enemies defeated and the best run. It is the
 * one active instance held by its base class and stored under its type name.
 */
using System;
using System.Collections.Generic;
using CardEngine;

namespace EVROLIN.Save
{
    /// <summary>What is kept from one run to the next: cards discovered and used, starting weapons, best run.</summary>
    [Serializable]
    public class GlobalSaveData : SaveDataSingleton<GlobalSaveData>
    {
        [Serializable]
        public class RunInfo
        {
            /// <summary>
            /// Figures of a single run, kept here as the record to beat.
            /// </summary>
            public int battleWon;
            public int enemiesDefeated;
        }

        /// <summary>
        /// Sets, so adding a card id that is already present changes nothing.
        /// </summary>
        public HashSet<CardDescriptorId> discoveredCards = new HashSet<CardDescriptorId>();
        public HashSet<CardDescriptorId> usedCards = new HashSet<CardDescriptorId>();
        public List<PrefabId> unlockedStartingWeapons = new List<PrefabId>();
        public HeroWeapon.SaveData startingLeftHandWeaponSaveData;
        public HeroWeapon.SaveData startingRightHandWeaponSaveData;
        public int totalEnemiesDefeated;
        public RunInfo bestRunInfo = new RunInfo();

        /// <summary>
        /// False, so Load keeps this save even when a different build wrote it, while run data
        /// keeps the default check and is dropped.
        /// </summary>
        protected override bool CheckBuildNumber => false;

        public bool HasStartingWeaponSaveData() => startingLeftHandWeaponSaveData != null || startingRightHandWeaponSaveData != null;

        public int GetDiscoveredCardsCount() => discoveredCards.Count;

        public bool IsDiscovered(CardDescriptor cardDescriptor) => cardDescriptor != null && discoveredCards.Contains(cardDescriptor.UniqueID);

        public void AddToDiscoveredCards(CardDescriptor cardDescriptor) => discoveredCards.Add(cardDescriptor.UniqueID);

        public void AddToUsedCards(CardDescriptor cardDescriptor) => usedCards.Add(cardDescriptor.UniqueID);
    }
}
