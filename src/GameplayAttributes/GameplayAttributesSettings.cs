/*
 * Holds, in one asset created from the Unity asset menu, public references to attribute
 * descriptors for battle, character, weapon, card and exploration rules. Other code reaches a
 * shared set of attributes through this single object instead of each keeping its own references.
 * The Title attributes only group the fields into sections in the Odin inspector and have no
 * effect on how values are stored or read.
 */
using Sirenix.OdinInspector;
using System;
using UnityEngine;

namespace GameplayAttributes
{
    [CreateAssetMenu(menuName = "Shining Legacy/Global Settings/Gameplay Attributes Settings", fileName = "GameplayAttributesSettings")]
    public class GameplayAttributesSettings : ScriptableObject
    {
        /// <summary>
        /// Header strings passed to the Title attributes below, so the inspector section names are
        /// defined in one place.
        /// </summary>
        private const string battleAttributesGroup = "Battle Attributes";
        private const string characterAttributesGroup = "Character Attributes";
        private const string weaponAttributesGroup = "Weapon Attributes";
        private const string cardAttributesGroup = "Card Attributes";
        private const string explorationAttributesGroup = "Exploration Attributes";

        /// <summary>
        /// Each Title opens an inspector section that runs until the next Title, so the
        /// vulnerability, conductor, characterReactions and characterTurnDraw fields further down
        /// still appear under Character Attributes.
        /// </summary>
        [Title(battleAttributesGroup)]
        public IntAttribute turnDraw;
        public IntAttribute movementPoints;
        public IntAttribute movementPointsPotentiallyUsed;
        public BoolAttribute skipDiscard;
        public IntAttribute cardsPickerCount;
        public FloatAttribute chancesOfUpgradedCards;
        public BoolAttribute mobile;
        public BoolAttribute blockAction;
        public BoolAttribute blockDamage;
        public BoolAttribute blockMovement;

        [Title(characterAttributesGroup)]
        public IntAttribute life;
        public IntAttribute armor;
        public IntAttribute movementRange;
        public BoolAttribute notTargetable;
        public BoolAttribute stealthy;
        public BoolAttribute fakeHero;
        public IntAttribute aggro;
        public IntAttribute planScoreBoost;
        public FloatAttribute recovery;
        public IntAttribute temporaryDamageMultiplier;
        public BoolAttribute hasMovedThisTurn;
        public IntAttribute bleeding;
        public FloatAttribute dodgeChance;

        public FloatAttribute globalVulnerability;
        public FloatAttribute fireVulnerability;
        public FloatAttribute electricityVulnerability;

        public BoolAttribute conductor;


        /// <summary>
        /// Unlike the scalar int, float and bool attributes around it, this one holds a list of
        /// character reactions.
        /// </summary>
        public CharacterReactionListAttribute characterReactions;


        public IntAttribute characterTurnDraw;

        [Title(weaponAttributesGroup)]
        public IntAttribute weaponDamage;
        public IntAttribute weaponProtection;
        public IntAttribute weaponMagicDamage;
        public BoolAttribute ignoreArmor;
        public FloatAttribute pushFactor;
        public IntAttribute heightAdvantage;
        /// <summary>
        /// The weapon section mixes numeric attributes with an enum-like damage type and an arrow
        /// descriptor reference.
        /// </summary>
        public DamageTypeAttribute weaponDamageType;
        public ArrowDescriptorAttribute loadedArrow;

        [Title(cardAttributesGroup)]
        public IntAttribute turnsInHand;
        public IntAttribute upgradeLevel;
        public BoolAttribute exhaust;
        public BoolAttribute surplus;
        public BoolAttribute ephemeral;
        public BoolAttribute fast;
        public IntAttribute cardCost;

        public BoolAttribute signature;

        /// <summary>
        /// This header uses a literal string rather than one of the constants above, and
        /// cardUpgradeCost and cardRemoveCost also fall under it in the inspector.
        /// </summary>
        [Title("Exploration Attribute")]
        public FloatAttribute campBaseRecovery;
        public IntAttribute campRestDuration;
        
        public IntAttribute cardUpgradeCost;
        public IntAttribute cardRemoveCost;

    }
}
