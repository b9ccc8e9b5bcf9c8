/*
 * Declares a Create-menu asset type that binds SOAttribute to CharacterReactionSO values, adding
 * no members of its own.
 */
using System;
using CardEngine;
using UnityEngine;
using UnityEngine.Assertions;
using EVROLIN;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "Character Reaction Attribute", menuName = "Shining Legacy/Gameplay Attributes/Character Reaction Attribute")]
    public class CharacterReactionAttribute : SOAttribute<CharacterReactionSO>
    {
    }
}
