/*
 * Declares a Create-menu asset type that binds MultiSOAttribute to CharacterReactionSO values, the
 * list form of the single character reaction attribute, with nothing added.
 */
using System;
using CardEngine;
using UnityEngine;
using UnityEngine.Assertions;
using System.Collections.Generic;
using EVROLIN;

namespace GameplayAttributes
{
    [CreateAssetMenu(fileName = "Character Reaction List Attribute", menuName = "Shining Legacy/Gameplay Attributes/Character Reaction List Attribute")]
    public class CharacterReactionListAttribute : MultiSOAttribute<CharacterReactionSO>
    {
    }
}
