/*
 * ScriptableObject asset holding one set of weapon triggered effects.
 */
using System;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    public class WeaponTriggeredEffectsSO : ScriptableObject
    {
        public WeaponTriggeredEffects triggeredEffects;
    }
}
