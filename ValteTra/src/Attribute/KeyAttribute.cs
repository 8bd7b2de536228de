/*
 * Attribute that carries one settable string Key through ICustomAttribute<string>. The
 * parameterless constructor leaves Key empty rather than null.
 */
using ValteTra.Core;

namespace ValteTra.Attribute
{
    public class KeyAttribute : System.Attribute, ICustomAttribute<string>
    {
        public KeyAttribute()
        {
            Key = string.Empty;
        }
        public KeyAttribute(string keyValue) : this()
        {
            Key = keyValue;
        }
        public string Key { get; set; }
    }
}
