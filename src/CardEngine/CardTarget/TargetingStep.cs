/*
 * One step of a multi-step targeting sequence: an optional prompt, two behaviour flags, and the
 * card target that supplies this step's candidates.
 */
using System;
using System.Collections.Generic;
using Battle;
using Helpers;
using EVROLIN;
using UnityEngine;
using UnityEngine.Localization;

namespace CardEngine.CardTarget
{
    [Serializable]
    public class TargetingStep
    {
        [LocalizedStringOptional,Dino.LocalizationKeyGenerator.AutoKey("{rootName}_TargetingStep{listIndex}_Prompt")]
        public LocalizedString prompt;
        public bool canAutoValidate = false;
        public bool startTargetArrowFromPreviousStepTarget = false;
        /// <summary>
        /// SerializeReference keeps the concrete CardTargetBase subclass when serialized.
        /// </summary>
        [SerializeReference]
        public CardTargetBase cardTarget;

        /// <summary>
        /// Lists the types derived from CardTargetBase.
        /// </summary>
        private static IEnumerable<Type> GetCardTargetClasses()
        {
            return Class.GetDerivedClass<CardTargetBase>();
        }
    }
}
