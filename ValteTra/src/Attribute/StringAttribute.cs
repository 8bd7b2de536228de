/*
 * Declares two attributes. StringAttribute mirrors KeyAttribute, with a string Key that is empty
 * unless set, while ClassDescriptionAttribute carries a Type instead.
 */
using ValteTra.Core;
using System;

namespace ValteTra.Attribute
{
    public class StringAttribute : System.Attribute, ICustomAttribute<string>
    {
        public StringAttribute()
        {
            Key = string.Empty;
        }
        public StringAttribute(string keyValue) : this()
        {
            Key = keyValue;
        }
        public string Key { get; set; }
    }

    /// <summary>
    /// Its only constructor takes the Type, so a Type must be supplied whenever the attribute is
    /// applied.
    /// </summary>
    public class ClassDescriptionAttribute : System.Attribute
    {
        public ClassDescriptionAttribute(Type key)
        {
            Key = key;
        }
        public Type Key { get; set; }
    }
}
