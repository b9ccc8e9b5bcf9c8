using System;
using System.Collections.Generic;

namespace ExpressionEngine
{
    // Base of every object an expression is evaluated against: its public members are the expression's names.
    public abstract class ExpressionContextBase
    {
    }

    // Context of expressions that use no context (constants, functions).
    public class NullContext : ExpressionContextBase
    {
    }

    // Makes the context only when the expression needs it.
    public delegate T ContextAllocator<T>();

    public interface IContextAllocator<T>
    {
        T Allocate();
    }

    // A variable added to a context under a name (e.g. "Self", "TriggerData").
    public interface IAdditionalVariableInfo
    {
        object GetVariableValue();
    }

    public interface IAdditionalVariablesProvider
    {
        Dictionary<string, IAdditionalVariableInfo> AdditionalVariables { get; }
    }

    public interface IAdditionalVariablesCollector
    {
    }

    // A declared variable (its callers name its type); holds its value when one is given.
    public class AdditionalVariablesHolder : IAdditionalVariableInfo
    {
        private readonly IAdditionalVariableInfo variable;

        public AdditionalVariablesHolder(Type type, IAdditionalVariableInfo variable = null)
        {
            this.variable = variable;
        }

        public object GetVariableValue() => variable?.GetVariableValue();
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field)]
    public class ShowInExpressionDocumentationAttribute : Attribute
    {
        public string Comment { get; }
        public bool Show { get; }
        public bool ShowMembers { get; }

        public ShowInExpressionDocumentationAttribute(string comment = null, bool show = true, bool showMembers = true)
        {
            Comment = comment;
            Show = show;
            ShowMembers = showMembers;
        }
    }
}
