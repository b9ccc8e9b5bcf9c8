/*
 * Turns an expression string into a tree of ExpressionNode closures and evaluates that tree
 * against a context that is built only when first read. Parse drives a recursive descent that
 * shares one text position and skips whitespace before each token. It appends every bare
 * identifier and member name it meets to the caller's list. Each node's Eval takes an
 * ExpressionEnv. Names resolve through cached reflection, then additional variables, context
 * attributes and enum names of the result type. Numbers stay int unless a float or double takes
 * part.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ExpressionEngine
{
    /// <summary>
    /// Raised for syntax errors and for evaluation errors such as unknown names or failed
    /// conversions; Parse turns it into an error string, and Call reads it from ConvertTo as an
    /// overload that doesn't fit.
    /// </summary>
    internal class ExpressionException : Exception
    {
        public ExpressionException(string message) : base(message) { }
    }

    // One evaluation: the context is allocated on first use.
    internal sealed class ExpressionEnv
    {
        /// <summary>
        /// May be null, which leaves Context null; the separate allocated flag makes it run at most
        /// once per ExpressionEnv, even when it returns null.
        /// </summary>
        private readonly Func<object> allocate;
        private object context;
        private bool allocated;

        public ExpressionEnv(BaseExpression expression, Func<object> allocate) => (Expression, this.allocate) = (expression, allocate);

        public BaseExpression Expression { get; }

        public object Context
        {
            get
            {
                if (!allocated)
                    (allocated, context) = (true, allocate?.Invoke());
                return context;
            }
        }
    }

    /// <summary>
    /// Const is true only for nodes built from literals, operators and builtin calls over Const
    /// parts; any name, member read or method call makes it false, so a Const value doesn't depend
    /// on the env.
    /// </summary>
    internal sealed record ExpressionNode(Func<ExpressionEnv, object> Eval, bool Const);

    // Recursive descent, C#-like precedence: ?:  ||  &&  == !=  < <= > >=  + -  * / %  unary - !  member access . and calls.
    internal sealed class ExpressionParser
    {
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        /// <summary>
        /// Shared by all parsers and threads and keyed by runtime type and name; a miss is stored
        /// as null, so each pair goes through FindMember only once.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string), MemberInfo> members = new();
        /// <summary>
        /// Checked only for bare calls such as min(a, b), before any context method of the same
        /// name; a.min(b) still calls the method on a.
        /// </summary>
        private static readonly string[] builtins = { "min", "max", "abs", "floor", "ceil", "round", "clamp" };

        private readonly string text;
        private readonly List<string> names;
        private int pos;

        private ExpressionParser(string text, List<string> names)
        {
            this.text = text;
            this.names = names;
        }

        /// <summary>
        /// Text that is empty or only whitespace gives a constant null node. On failure it returns
        /// null with error set, and names may already hold entries from the part parsed before the
        /// error.
        /// </summary>
        public static ExpressionNode Parse(string text, List<string> names, out string error)
        {
            error = null;
            var parser = new ExpressionParser(text, names);
            if (parser.AtEnd())
                return new ExpressionNode(_ => null, true);
            try
            {
                var node = parser.ParseTernary();
                // Rejects text left over after a full expression: for "1 2" the tree stops at 1
                // and the error is "unexpected '2' at 2".
                if (!parser.AtEnd())
                    throw new ExpressionException($"unexpected '{text[parser.pos]}' at {parser.pos}");
                return node;
            }
            catch (ExpressionException e)
            {
                error = e.Message;
                return null;
            }
        }

        private bool AtEnd()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
            return pos >= text.Length;
        }

        private bool Accept(string op)
        {
            // Plain ordinal prefix match with no token boundary, so "<=" has to be tried before
            // "<" or it would be read as "<" followed by "=".
            if (AtEnd() || string.CompareOrdinal(text, pos, op, 0, op.Length) != 0)
                return false;
            pos += op.Length;
            return true;
        }

        private void Expect(string op)
        {
            if (!Accept(op))
                throw new ExpressionException($"'{op}' expected at {pos}");
        }

        private ExpressionNode ParseTernary()
        {
            // The condition is parsed at the loosest binary level, so ?: binds below ||; both
            // branches recurse into ParseTernary, so "a ? b : c ? d : e" groups as a ? b : (c ? d
            // : e), and only the chosen branch is evaluated.
            var condition = ParseBinary(0);
            if (!Accept("?"))
                return condition;
            var a = ParseTernary();
            Expect(":");
            var b = ParseTernary();
            return new ExpressionNode(env => ToBool(condition.Eval(env)) ? a.Eval(env) : b.Eval(env), condition.Const && a.Const && b.Const);
        }

        private static readonly string[][] levels =
        {
            new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" }, new[] { "<=", ">=", "<", ">" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
        };

        private ExpressionNode ParseBinary(int level)
        {
            if (level == levels.Length)
                return ParseUnary();
            // Each level parses its operands at the next tighter level and then loops, which makes
            // operators left-associative: "8 - 3 - 2" gives (8 - 3) - 2 = 3.
            var left = ParseBinary(level + 1);
            while (true)
            {
                var op = levels[level].FirstOrDefault(Accept);
                if (op == null)
                    return left;
                var l = left;
                var r = ParseBinary(level + 1);
                Func<ExpressionEnv, object> eval = op switch
                {
                    "||" => env => ToBool(l.Eval(env)) || ToBool(r.Eval(env)),
                    "&&" => env => ToBool(l.Eval(env)) && ToBool(r.Eval(env)),
                    "==" => env => AreEqual(l.Eval(env), r.Eval(env)),
                    "!=" => env => !AreEqual(l.Eval(env), r.Eval(env)),
                    _ => env => Binary(op, l.Eval(env), r.Eval(env)),
                };
                left = new ExpressionNode(eval, l.Const && r.Const);
            }
        }

        private ExpressionNode ParseUnary()
        {
            if (Accept("-"))
            {
                var operand = ParseUnary();
                // An int stays an int under negation, and any other value goes through ToFloat, so
                // -"x" throws. The operand's Eval runs once for the int test and runs a second
                // time when the value isn't an int.
                return new ExpressionNode(env => operand.Eval(env) is int i ? (object)(-i) : -ToFloat(operand.Eval(env)), operand.Const);
            }
            if (Accept("!"))
            {
                var operand = ParseUnary();
                return new ExpressionNode(env => !ToBool(operand.Eval(env)), operand.Const);
            }
            if (Accept("+"))
                return ParseUnary();
            return ParsePostfix();
        }

        private ExpressionNode ParsePostfix()
        {
            var node = ParsePrimary();
            // Handles chains such as a.b.c(1), where each step takes the value of the step before
            // as its target.
            while (Accept("."))
            {
                var target = node;
                var name = ParseIdentifier();
                if (Accept("("))
                {
                    var args = ParseArguments();
                    node = new ExpressionNode(env => Call(target.Eval(env), name, args.Select(a => a.Eval(env)).ToArray(), false), false);
                }
                else
                {
                    // Member names are recorded like bare names, without their path: a.b adds both
                    // "a" and "b".
                    names.Add(name);
                    node = new ExpressionNode(env => MemberOf(env, target.Eval(env), name), false);
                }
            }
            return node;
        }

        private ExpressionNode ParsePrimary()
        {
            if (AtEnd())
                throw new ExpressionException("unexpected end");
            char c = text[pos];
            if (Accept("("))
            {
                var inner = ParseTernary();
                Expect(")");
                return inner;
            }
            if (char.IsDigit(c) || (c == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
                return ParseNumber();
            if (c == '"' || c == '\'')
            {
                // A string ends at the next quote of the same kind and has no escapes, so 'say
                // "hi"' works, but a quote of its own kind can't appear inside.
                int end = text.IndexOf(c, pos + 1);
                if (end < 0)
                    throw new ExpressionException($"unterminated string at {pos}");
                var s = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                return new ExpressionNode(_ => s, true);
            }
            var name = ParseIdentifier();
            switch (name)
            {
                case "true": return new ExpressionNode(_ => true, true);
                case "false": return new ExpressionNode(_ => false, true);
                case "null": return new ExpressionNode(_ => null, true);
            }
            if (Accept("("))
            {
                var args = ParseArguments();
                // A builtin call keeps Const when every argument is Const; any other bare call
                // runs on the context, and with no context it throws.
                if (builtins.Contains(name))
                    return new ExpressionNode(env => Builtin(name, args.Select(a => a.Eval(env)).ToArray()), args.All(a => a.Const));
                return new ExpressionNode(env => Call(env.Context, name, args.Select(a => a.Eval(env)).ToArray(), true), false);
            }
            names.Add(name);
            return new ExpressionNode(env => Identifier(env, name), false);
        }

        private ExpressionNode ParseNumber()
        {
            int start = pos;
            // Digits and dots are scanned together, so "1.2.3" is reported as a bad number; there
            // is no exponent form, and an f suffix forces a float, so "2f" gives 2f while "2"
            // gives int 2.
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                pos++;
            var s = text.Substring(start, pos - start);
            bool isFloat = s.Contains('.');
            if (pos < text.Length && (text[pos] == 'f' || text[pos] == 'F'))
            {
                isFloat = true;
                pos++;
            }
            if (isFloat && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                return new ExpressionNode(_ => f, true);
            if (!isFloat && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                return new ExpressionNode(_ => i, true);
            throw new ExpressionException($"bad number '{s}' at {start}");
        }

        private string ParseIdentifier()
        {
            if (AtEnd() || !(char.IsLetter(text[pos]) || text[pos] == '_'))
                throw new ExpressionException(AtEnd() ? "unexpected end" : $"unexpected '{text[pos]}' at {pos}");
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                pos++;
            return text.Substring(start, pos - start);
        }

        private List<ExpressionNode> ParseArguments()
        {
            var args = new List<ExpressionNode>();
            if (Accept(")"))
                return args;
            do
                args.Add(ParseTernary());
            while (Accept(","));
            Expect(")");
            return args;
        }

        // ---- evaluation ----

        // A bare name: context member, additional variable, attribute of the context, or a name of the result enum.
        private static object Identifier(ExpressionEnv env, string name)
        {
            // The context is allocated here on the first bare name. The lookup order settles
            // clashes: a context member hides an additional variable of the same name, which hides
            // an attribute, which hides an enum name.
            var context = env.Context;
            if (TryGetMember(context, name, out var value))
                return value;
            if (context is IAdditionalVariablesProvider provider && provider.AdditionalVariables != null &&
                provider.AdditionalVariables.TryGetValue(name, out var variable))
                return variable?.GetVariableValue();
            if (context is ContextWithAttributes withAttributes && withAttributes.TryGetAttribute(null, name, env.Expression, out value))
                return value;
            // Lets enum-typed expressions use bare value names: if the result type has a value
            // Fire, "Fire" returns it when nothing before this step resolves Fire. Matching is
            // case-sensitive.
            var resultType = env.Expression.ResultType;
            if (resultType.IsEnum && Enum.GetNames(resultType).Contains(name))
                return Enum.Parse(resultType, name);
            throw new ExpressionException($"unknown name '{name}'" + (context == null ? " (no context)" : $" in {context.GetType().Name}"));
        }

        private static object MemberOf(ExpressionEnv env, object target, string name)
        {
            // A null target, including a destroyed Unity object, makes the member read null, so
            // "a.b" with a null a gives null instead of throwing.
            if (IsNull(target))
                return null;
            if (TryGetMember(target, name, out var value))
                return value;
            if (env.Context is ContextWithAttributes withAttributes && withAttributes.TryGetAttribute(target, name, env.Expression, out value))
                return value;
            throw new ExpressionException($"unknown member '{name}' of {target.GetType().Name}");
        }

        internal static bool TryGetMember(object target, string name, out object value)
        {
            value = null;
            if (target == null)
                return false;
            var member = members.GetOrAdd((target.GetType(), name), key => FindMember(key.Item1, key.Item2));
            switch (member)
            {
                case PropertyInfo p:
                    value = p.GetValue(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return true;
                case FieldInfo f:
                    value = f.GetValue(target);
                    return true;
                case MethodInfo m:
                    // A parameterless method is read like a property: "GetCount" without
                    // parentheses calls GetCount().
                    value = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return true;
            }
            return false;
        }

        // Public property, field or parameterless method of the type or its interfaces; exact case first.
        private static MemberInfo FindMember(Type type, string name)
        {
            // The type is searched before its interfaces, and an exact-case pass over all of them
            // runs before a case-insensitive one, so "Health" on an interface beats "health" on
            // the class when Health is asked for. Within one type a property wins over a field,
            // and a field wins over a method; indexers, void methods and generic method
            // definitions are skipped.
            var types = new[] { type }.Concat(type.GetInterfaces()).ToArray();
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (var t in types)
                {
                    var member = (MemberInfo)t.GetProperties(MemberFlags).FirstOrDefault(p => p.Name.Equals(name, comparison) && p.GetIndexParameters().Length == 0)
                        ?? (MemberInfo)t.GetFields(MemberFlags).FirstOrDefault(f => f.Name.Equals(name, comparison))
                        ?? t.GetMethods(MemberFlags).FirstOrDefault(m => m.Name.Equals(name, comparison) && m.GetParameters().Length == 0 &&
                                                                        !m.IsGenericMethodDefinition && m.ReturnType != typeof(void));
                    if (member != null)
                        return member;
                }
            }
            return null;
        }

        private static object Call(object target, string name, object[] args, bool onContext)
        {
            // A null target throws for a bare call, which has to run on the context, but gives
            // null for a member call such as a.f() with a null a.
            if (IsNull(target))
            {
                if (onContext)
                    throw new ExpressionException($"unknown function '{name}' (no context)");
                return null;
            }
            var types = new[] { target.GetType() }.Concat(target.GetType().GetInterfaces());
            // Takes the first method, in reflection order, whose name matches exactly and whose
            // parameters all accept the converted arguments. There is no best fit: with Foo(int)
            // and Foo(string), Foo(3) may reach either, because 3 also converts to a string.
            foreach (var method in types.SelectMany(t => t.GetMethods(MemberFlags)))
            {
                var parameters = method.GetParameters();
                if (method.Name != name || method.IsGenericMethodDefinition || parameters.Length != args.Length)
                    continue;
                object[] converted;
                try
                {
                    converted = args.Select((a, i) => ConvertTo(a, parameters[i].ParameterType)).ToArray();
                }
                catch (ExpressionException)
                {
                    continue;
                }
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, converted, null);
            }
            throw new ExpressionException($"unknown method '{name}' with {args.Length} argument(s) in {target.GetType().Name}");
        }

        private static object Builtin(string name, object[] args)
        {
            // min and max take two or more arguments, clamp takes exactly three and the rest take
            // exactly one: min(1) is an error.
            int count = name switch { "min" or "max" => -1, "clamp" => 3, _ => 1 };
            if (count >= 0 ? args.Length != count : args.Length < 2)
                throw new ExpressionException($"wrong number of arguments for {name}");
            // Results stay int only when every argument is a non-floating number, with null
            // counting as 0: min(2, 1.5) gives 1.5f. floor, ceil and round always return int, and
            // round goes to even: round(2.5) is 2 and round(3.5) is 4.
            bool ints = args.All(a => IsNumber(a) && !(a is float || a is double));
            switch (name)
            {
                case "min": return ints ? (object)args.Min(a => ToInt(a)) : args.Min(ToFloat);
                case "max": return ints ? (object)args.Max(a => ToInt(a)) : args.Max(ToFloat);
                case "abs": return ints ? (object)Math.Abs(ToInt(args[0])) : Math.Abs(ToFloat(args[0]));
                case "floor": return (int)Math.Floor(ToFloat(args[0]));
                case "ceil": return (int)Math.Ceiling(ToFloat(args[0]));
                case "round": return (int)Math.Round(ToFloat(args[0]), MidpointRounding.ToEven);
                default:
                    return ints ? (object)Math.Clamp(ToInt(args[0]), ToInt(args[1]), ToInt(args[2]))
                        : Math.Clamp(ToFloat(args[0]), ToFloat(args[1]), ToFloat(args[2]));
            }
        }

        private static object Binary(string op, object a, object b)
        {
            // With a string on either side, + joins the text of both values, and a null adds
            // nothing: "hp " + 3 gives "hp 3".
            if (op == "+" && (a is string || b is string))
                return $"{a}{b}";
            // Two non-floating numbers use int arithmetic: 7 / 2 gives 3, while 7 / 2.0 gives
            // 3.5f. Integer division or remainder by zero throws here, while float division by
            // zero follows float rules.
            if (IsNumber(a) && IsNumber(b) && !(a is float || a is double || b is float || b is double))
            {
                int x = ToInt(a), y = ToInt(b);
                if ((op == "/" || op == "%") && y == 0)
                    throw new ExpressionException("division by zero");
                return op switch
                {
                    "+" => x + y, "-" => x - y, "*" => x * y, "/" => x / y, "%" => x % y,
                    "<" => x < y, "<=" => x <= y, ">" => x > y, _ => (object)(x >= y),
                };
            }
            // A value that isn't a number, a bool included, fails in ToFloat here, so "a" < 1
            // throws.
            float fx = ToFloat(a), fy = ToFloat(b);
            return op switch
            {
                "+" => fx + fy, "-" => fx - fy, "*" => fx * fy, "/" => fx / fy, "%" => fx % fy,
                "<" => fx < fy, "<=" => fx <= fy, ">" => fx > fy, _ => (object)(fx >= fy),
            };
        }

        private static bool AreEqual(object a, object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            // Nulls, including destroyed Unity objects, equal only each other. Numbers of
            // different types compare as floats, so 1 == 1.0 is true and an enum compares by its
            // underlying value; otherwise Equals decides, so "1" == 1 is false.
            if (IsNumber(a) && IsNumber(b) && a.GetType() != b.GetType())
                return ToFloat(a) == ToFloat(b);
            return a.Equals(b);
        }

        private static bool IsNull(object value) => value == null || (value is UnityEngine.Object o && o == null);

        // Numbers: integral types and enums count as int, float and double as float; null counts as 0.
        private static bool IsNumber(object value) => value == null || value is int || value is float || value is double || value is long ||
                                                      value is short || value is byte || value is uint || value is Enum;

        /// <summary>
        /// Floats and doubles truncate toward zero, so 2.9 gives 2 and -2.9 gives -2; null gives 0.
        /// </summary>
        private static int ToInt(object value) => value switch
        {
            null => 0,
            int i => i,
            float f => (int)f,
            double d => (int)d,
            Enum e => Convert.ToInt32(e),
            _ when IsNumber(value) => Convert.ToInt32(value),
            _ => throw new ExpressionException($"{value} ({value.GetType().Name}) is not a number"),
        };

        private static float ToFloat(object value) => value switch
        {
            float f => f,
            double d => (float)d,
            _ => ToInt(value),
        };

        /// <summary>
        /// A non-null value that is neither a bool nor a number is true, even an empty string;
        /// numbers and enums are true when non-zero.
        /// </summary>
        private static bool ToBool(object value) => value switch
        {
            bool b => b,
            _ when IsNull(value) => false,
            _ when IsNumber(value) => ToFloat(value) != 0,
            _ => true,
        };

        // Result and argument conversion; int from float truncates as a C# cast does.
        internal static object ConvertTo(object value, Type type)
        {
            // Null becomes the default of a value type, such as 0 for int or false for bool, and
            // stays null for reference types.
            if (IsNull(value))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(int))
                return ToInt(value);
            if (type == typeof(float))
                return ToFloat(value);
            if (type == typeof(double))
                return (double)ToFloat(value);
            if (type == typeof(bool))
                return ToBool(value);
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, ToInt(value));
            // Call relies on this ExpressionException to skip overloads whose parameters don't
            // fit.
            throw new ExpressionException($"{value} ({value.GetType().Name}) can't be converted to {type.Name}");
        }
    }
}
