// Stand-in for Odin Inspector (Sirenix.OdinInspector): inspector attributes, without behaviour outside the editor.
using System;

namespace Sirenix.OdinInspector
{
    public enum InfoMessageType { None, Info, Warning, Error }

    public enum Units { Second, Meter, Degree, DegreesPerSecond, RotationsPerSecond, UnitsPerSecond, UnitsPerSecondSquared }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class ShowIfAttribute : Attribute
    {
        public string Condition;
        public object Value;
        /// <summary>
        /// Both arguments are required here, while Odin's ShowIf can also be written with the
        /// condition alone and takes an optional animate flag.
        /// </summary>
        public ShowIfAttribute(string condition, object optionalValue) { Condition = condition; Value = optionalValue; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class UnitAttribute : Attribute
    {
        public Units Base;
        public UnitAttribute(Units unit) { Base = unit; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class TitleAttribute : Attribute
    {
        public string Title;
        public TitleAttribute(string title) { Title = title; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class FoldoutGroupAttribute : Attribute
    {
        public string GroupName;
        public FoldoutGroupAttribute(string groupName) { GroupName = groupName; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class InfoBoxAttribute : Attribute
    {
        public string Message;
        public InfoBoxAttribute(string message) { Message = message; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class EnumToggleButtonsAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public class ToggleLeftAttribute : Attribute { }
}
