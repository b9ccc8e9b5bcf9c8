/*
 * Describes a condition set up in the inspector that is evaluated either as a boolean expression
 * or through a polymorphic Condition object, with useExpression choosing between them. IsTrue runs
 * that evaluation against a given attributes component. Attributes reports the descriptors whose
 * changes can alter the result, so callers can subscribe to them.
 */
using ExpressionEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    [System.Serializable]
    public class SerializedCondition
    {
        [SerializeField]
        private bool useExpression;

        /// <summary>
        /// Context handed to the expression; IsTrue sets AttributesComponent on it before each
        /// evaluation.
        /// </summary>
        public class ExpressionContext : ContextWithAttributes
        {
            public IAttributesComponent AttributesComponent { get; set; }
        }

        [SerializeField]
        private BoolExpression<ExpressionContext> expression;

        [SerializeField]
        private AttributeDescriptor attribute;

        [SerializeReference]
        private Condition condition;

        /// <summary>
        /// Built on the first read of Attributes and reused on every later read.
        /// </summary>
        private List<AttributeDescriptor> expressionAttributes;

        private ExpressionContext expressionContext;

        public IEnumerable<AttributeDescriptor> Attributes
        {
            get
            {
                if(useExpression)
                {
                    CollectExpressionAttributes();
                    if(expressionAttributes != null)
                    {
                        foreach(AttributeDescriptor attribute in expressionAttributes)
                            yield return attribute;
                    }
                }
                else
                {
                    // Outside expression mode, the single serialized attribute field is yielded as
                    // it stands.
                    yield return attribute;
                }
            }
        }

        public bool IsTrue(IAttributesComponent attributesComponent)
        {
            if(useExpression)
            {
                // A single context instance is reused across calls, and its component is
                // overwritten each time, so the expression always sees the component passed to
                // this call.
                if (expressionContext == null)
                {
                    expressionContext = new ExpressionContext();
                }
                expressionContext.AttributesComponent = attributesComponent;

                return expression.Evaluate(() => expressionContext);
            }
            
            // A missing condition object counts as false rather than throwing.
            return condition != null && condition.IsTrue(attributesComponent);
        }

        private void CollectExpressionAttributes()
        {
            if(expressionAttributes == null)
            {
                expressionAttributes = new List<AttributeDescriptor>();
                // With a null expression the list stays empty, and because it is no longer null it
                // is not rebuilt on later reads.
                if (useExpression && expression != null)
                {
                    // Only referenced scriptable objects that are attribute descriptors are kept;
                    // any other assets the expression references are ignored.
                    expression.CollectScriptableObjects(so =>
                    {
                        if (so is AttributeDescriptor descriptor)
                        {
                            expressionAttributes.Add(descriptor);
                        }
                    });
                }
            }
        }
    }
}
