// Stand-in for Localization Key Generator (Dino.LocalizationKeyGenerator): editor attribute that names a LocalizedString's key.
using System;

namespace Dino.LocalizationKeyGenerator
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AutoKeyAttribute : Attribute
    {
        public string Format { get; }
        public bool IsReadOnly { get; }
        public string[] SharedTags { get; }

        public AutoKeyAttribute(string format, bool isReadOnly = false)
        {
            Format = format;
            IsReadOnly = isReadOnly;
            SharedTags = Array.Empty<string>();
        }

        public AutoKeyAttribute(string format, params string[] sharedTags)
        {
            Format = format;
            SharedTags = sharedTags;
        }
    }
}
