/*
 * A ScriptableObject asset, made from the asset menu, that only holds serialized test data:
 * modifiers, an integer expression evaluated against TestContext, a condition and plain values,
 * with no logic of its own.
 */
using System.Collections.Generic;
using ExpressionEngine;
using GameplayAttributes;
using EVROLIN;
using UnityEngine;

[CreateAssetMenu(fileName = "test", menuName = "QuaneNo/TestSO")]
public class TestSO : ScriptableObject
{
    public SerializedModifier modifier;
    public SerializedModifierWithExpression<NullContext> modifierWithExpression;
    public List<SerializedModifierWithExpression<NullContext>> modifiers;

    public IntExpression<TestContext> intExpression;
    public int lastInt;
    
    public int value1;
    public int value2;
    public string value3;
    
    public SerializedCondition condition;

    public int anotherInt;

    /// <summary>
    /// Supplies the properties that IntExpression&lt;TestContext&gt; can read; TestFloat carries a
    /// note for the expression documentation.
    /// </summary>
    public class TestContext : ContextWithAttributes
    {
        [ShowInExpressionDocumentation("Some random comments")]
        public float TestFloat { get; set; }
        public int TestInt { get; set; }
        public bool TestBool { get; set; }
        public ICharacter CardUser { get; set; }
    }
}
