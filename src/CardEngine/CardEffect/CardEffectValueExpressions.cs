/*
 * Defines serializable expression types whose result is a character, a navigation node or a
 * weapon, each usable with any expression context type.
 */
using System;
using ExpressionEngine;
using EVROLIN.Navigation;
using EVROLIN;
using UnityEngine;

namespace CardEngine.CardEffect
{
    [Serializable]
    internal class ICharacterExpression<TContext> : ValueExpression<TContext, ICharacter>
        where TContext : ExpressionContextBase
    {
    }

    [Serializable]
    internal class NavigationNodeExpression<TContext> : ValueExpression<TContext, NavigationNode>
        where TContext : ExpressionContextBase
    {
    }

    [Serializable]
    internal class IWeaponExpression<TContext> : ValueExpression<TContext, IWeapon> where TContext : ExpressionContextBase
    {
    }
}
