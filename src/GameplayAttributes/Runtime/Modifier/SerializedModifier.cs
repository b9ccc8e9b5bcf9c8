/*
 * Provides serializable wrappers that let the inspector hold a modifier for a chosen attribute
 * descriptor. The base type keeps the descriptor and a polymorphic Modifier instance. The
 * expression variant adds an optional expression. When that expression is enabled and the modifier
 * supports it, the variant produces a modifier or value computed in a given context instead of the
 * stored one.
 */
using System;
using ExpressionEngine;
using EVROLIN.GameUI;
using UnityEngine;
using UnityEngine.Assertions;

namespace GameplayAttributes
{
    [System.Serializable]
    public abstract class SerializedModifierBase
    {
        [SerializeField]
        private AttributeDescriptor attribute;

        [SerializeReference]
        private Modifier modifier;
        public Modifier Modifier => modifier;
        
        /// <summary>
        /// Delegates to the descriptor, so the modifier created matches the attribute's value type.
        /// </summary>
        public virtual Modifier CreateModifier(AttributeDescriptor descriptor)
        {
            return descriptor.CreateModifier();
        }

        /// <summary>
        /// Calls into attribute directly, so it must be assigned; a missing modifier is skipped.
        /// </summary>
        public void CollectHelpData(HelpDataCollection helpDatas)
        {
            attribute.CollectHelpData(helpDatas);
            modifier?.CollectHelpData(helpDatas);
        }
    }
    
    [System.Serializable]
    public class SerializedModifier : SerializedModifierBase
    {
        
    }

    // Serialized modifier which can have its value set by an expression. 
    [System.Serializable]
    public abstract class SerializedModifierWithExpressionBase : SerializedModifierBase
    {
        [SerializeReference]
        protected BaseExpression value;

        [SerializeField]
        protected bool useExpression;

        /// <summary>
        /// Lets editor code build an expression suited to the descriptor without knowing the
        /// concrete context type.
        /// </summary>
        public abstract BaseExpression CreateExpression(AttributeDescriptor descriptor);

        public abstract Type GetContextType();
    }
    
    [System.Serializable]
    public class SerializedModifierWithExpression<TExpressionContext> : SerializedModifierWithExpressionBase where TExpressionContext : ExpressionContextBase
    {
        public override Type GetContextType()
        {
            return typeof(TExpressionContext);
        }

        /// <summary>
        /// contextAllocator may be null and is passed unchanged to the expression evaluation.
        /// </summary>
        public Modifier Evaluate(ContextAllocator<TExpressionContext> contextAllocator = null)
        {
            // Both flags are required: an enabled expression on a modifier without expression
            // support, such as SOModifier, falls back to the stored modifier instead of reaching
            // its throwing methods.
            if (useExpression && Modifier.SupportExpression)
            {
                return Modifier.CloneFromExpression(value, contextAllocator);
            }
            // Without an expression, the serialized instance itself is returned, so every caller
            // receives the same object.
            return Modifier;
        }

        public GenericValue GetGenericValue(ContextAllocator<TExpressionContext> contextAllocator)
        {
            if (useExpression && Modifier.SupportExpression)
            {
                // Evaluates the expression only to read the value; the stored Modifier is left
                // unchanged.
                return Modifier.GetGenericValueFromExpression(value, contextAllocator);
            }
            return Modifier.GetGenericValue();
        }

        /// <summary>
        /// The context type argument ties the created expression to this wrapper's
        /// TExpressionContext.
        /// </summary>
        public override BaseExpression CreateExpression(AttributeDescriptor descriptor)
        {
            return descriptor.CreateExpression<TExpressionContext>();
        }
    }
}
