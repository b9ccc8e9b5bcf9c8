/*
 * Stores an expression's text and its asset references, serialized by Unity. The text is parsed on
 * first use and parsed again whenever it changes. Evaluation passes the context allocator to
 * ExpressionEnv as a function and converts the result to the requested type. A parse or evaluation
 * error is logged and yields the type's default. The typed subclasses fix the result type; the int
 * one can also be built from a constant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ExpressionEngine
{
    // An expression is its text (e.g. "CardUser.weaponDamage * 2 + BlackBoardValue(\"combo\")"), parsed once and
    // evaluated against the context its allocator makes. Assets that the text names (attributes) may be listed in references.
    [Serializable]
    public abstract class BaseExpression
    {
        [SerializeField] protected string expression;
        [SerializeField] protected List<ScriptableObject> references = new();

        /// <summary>
        /// Parse cache: the tree, the text it came from, and the names the parser collected from
        /// that text.
        /// </summary>
        [NonSerialized] private ExpressionNode root;
        [NonSerialized] private string parsedText;
        [NonSerialized] private List<string> names;

        /// <summary>
        /// A null reference list reads as empty.
        /// </summary>
        internal IEnumerable<ScriptableObject> References => (IEnumerable<ScriptableObject>)references ?? Array.Empty<ScriptableObject>();

        // The type the expression evaluates to.
        internal abstract Type ResultType { get; }

        public static T EvaluateExpression<T, TContext>(BaseExpression expression, ContextAllocator<TContext> contextAllocator)
        {
            // A null expression evaluates to the default value, with no error logged.
            if (expression == null)
                return default;
            return expression.EvaluateAs<T>(Wrap(contextAllocator));
        }

        protected static Func<object> Wrap<TContext>(ContextAllocator<TContext> allocator) => allocator == null ? null : new Func<object>(() => allocator());

        /// <summary>
        /// Gives each distinct asset once: first the non-null references, then the attribute
        /// descriptors for the names in the text. When the text doesn't parse, only the references
        /// are given.
        /// </summary>
        public void CollectScriptableObjects(Action<ScriptableObject> collector)
        {
            var collected = new HashSet<ScriptableObject>();
            foreach (var so in References)
            {
                if (so != null && collected.Add(so))
                    collector(so);
            }
            if (Parse() == null)
                return;
            foreach (var name in names)
            {
                var descriptor = ContextWithAttributes.FindDescriptor(name, this);
                if (descriptor != null && collected.Add(descriptor))
                    collector(descriptor);
            }
        }

        private ExpressionNode Parse()
        {
            var text = expression ?? string.Empty;
            // Parsing happens again only when the text differs from the one last parsed, for
            // example after an edit. A null text counts as empty.
            if (parsedText != text)
            {
                parsedText = text;
                names = new List<string>();
                root = ExpressionParser.Parse(text, names, out var error);
                // The error is logged and the returned tree is kept, so later calls don't parse
                // again or log again until the text changes.
                if (error != null)
                    Debug.LogError($"Expression \"{text}\" can't be parsed: {error}");
            }
            return root;
        }

        internal T EvaluateAs<T>(Func<object> allocate)
        {
            var node = Parse();
            if (node == null)
                return default;
            try
            {
                // The result is converted to T before the cast. Only ExpressionException is caught
                // here; other exceptions reach the caller.
                return (T)ExpressionParser.ConvertTo(node.Eval(new ExpressionEnv(this, allocate)), typeof(T));
            }
            catch (ExpressionException e)
            {
                Debug.LogError($"Expression \"{expression}\": {e.Message}");
                return default;
            }
        }

        internal bool TryEvaluateConstAs<T>(out T value)
        {
            var node = Parse();
            if (node != null && node.Const)
            {
                // A constant tree is evaluated with no allocator, so no context is made.
                value = EvaluateAs<T>(null);
                return true;
            }
            value = default;
            return false;
        }

        protected void SetConstant(object value)
        {
            // Booleans are written as lowercase "true" or "false", and other values in the
            // invariant culture, so 1.5 is written "1.5" and never "1,5".
            expression = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class ValueExpression<TContext, T> : BaseExpression
    {
        public ValueExpression()
        {
        }

        /// <summary>
        /// The value becomes the expression's text, which later parses as a constant.
        /// </summary>
        public ValueExpression(T value)
        {
            SetConstant(value);
        }

        internal override Type ResultType => typeof(T);

        public T Evaluate(ContextAllocator<TContext> contextAllocator)
        {
            return EvaluateAs<T>(Wrap(contextAllocator));
        }

        public T Evaluate<TAllocator>(TAllocator contextAllocator) where TAllocator : IContextAllocator<TContext>
        {
            // Passes the allocator's Allocate as the function that makes a context.
            return EvaluateAs<T>(contextAllocator == null ? null : new Func<object>(() => contextAllocator.Allocate()));
        }

        /// <summary>
        /// False when the text doesn't parse or needs a context; value is then the default.
        /// </summary>
        public bool TryEvaluateConst(out T value)
        {
            return TryEvaluateConstAs(out value);
        }
    }

    [Serializable]
    public class IntExpression<TContext> : ValueExpression<TContext, int>
    {
        public IntExpression()
        {
        }

        /// <summary>
        /// Stores the int as constant text.
        /// </summary>
        public IntExpression(int value) : base(value)
        {
        }
    }

    [Serializable]
    public class FloatExpression<TContext> : ValueExpression<TContext, float>
    {
    }

    [Serializable]
    public class BoolExpression<TContext> : ValueExpression<TContext, bool>
    {
    }
}
