using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ValteTra.Attribute;
using ValteTra.Core;
using ValteTra.Helper.Log;

namespace ValteTra.Helper
{
    /// <summary>
    /// Parsing, flag testing and attribute lookups for enum values. Lookup failures fall back to
    /// defaults instead of throwing, except where noted.
    /// </summary>
    public static class EnumHelper
    {
        internal readonly static ILog logger = ValteTra.Helper.Log.CallbackLogManager.Instance;
        internal readonly static Type source = typeof(EnumHelper);

        public static bool TryParse<TEnum>(string value, out TEnum result)
        {
            // Callers see default(TEnum) whenever false is returned.
            result = default(TEnum);

            try {
                // Enum.Parse is case-sensitive here, and a numeric string such as "5" parses even
                // when 5 is not a defined member.
                result = (TEnum)Enum.Parse(typeof(TEnum), value);
            }
            catch {
                return false;
            }
            return true;
        }

        public static bool TryParse<TEnum>(object value, out TEnum result)
        {
            result = default(TEnum);

            try {
                // Enum.ToObject accepts any integral value, defined or not; null or a non-integral
                // object lands in the catch.
                result = (TEnum)Enum.ToObject(typeof(TEnum), value);
            }
            catch {
                return false;
            }
            return true;
        }

        public static T GetAttributeOfType<T>(this Enum enumVal) where T : System.Attribute
        {
            var type = enumVal.GetType();
            // memInfo[0] throws IndexOutOfRangeException for an undefined value or a combined
            // flags value, because ToString() then yields a number or a comma list that names no
            // member.
            var memInfo = type.GetMember(enumVal.ToString());
            var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
            return (attributes.Length > 0) ? (T)attributes[0] : null;
        }

        /// <summary>
        /// Gets a collection containing all defined enumeration that apply to the enum type.
        /// </summary>
        /// <param name="input">The value/type.</param>
        /// <returns>A collection of applicable enumeration flags.</returns>
        public static IEnumerable<Enum> GetFlags(Enum input)
        {
            // A zero-valued member always passes HasFlag, so it is always yielded.
            foreach (Enum value in Enum.GetValues(input.GetType()))
                if (input.HasFlag(value))
                    yield return value;
        }

        /// <summary>
        /// Gets a collection containing all defined enumeration that apply to the enum type.
        /// </summary>
        /// <typeparam name="T">The enum type.</typeparam>
        /// <param name="value">The value.</param>
        /// <returns>A collection of applicable enumeration flags.</returns>
        public static IEnumerable<T> GetFlags<T>(this T value) where T : struct
        {
            foreach (T enumValue in Enum.GetValues(typeof(T)).Cast<T>()) {
                // Unlike GetFlags(Enum), this tests for any shared bit, so a zero member is never
                // yielded and a multi-bit member is yielded when only part of it is set.
                if (value.IsFlagSet(enumValue))
                    yield return enumValue;
            }
        }

        /// <summary>
        /// Examines the provided enumeration to see if it matches the flag.
        /// </summary>
        /// <typeparam name="T">Enum type.</typeparam>
        /// <param name="value">Enumeration value.</param>
        /// <param name="flag">Enum flag that will be examined.</param>
        /// <returns>True if flag is found in enumeration value. False if not.</returns>
        public static bool IsFlagSet<T>(this T value, T flag) where T : struct
        {
            // Convert.ToInt64 throws OverflowException for a ulong-based enum value above
            // long.MaxValue.
            long lValue = Convert.ToInt64(value);
            long lFlag = Convert.ToInt64(flag);

            // Example: value 0b0110 with flag 0b0011 gives 0b0010, non-zero, so true.
            return (lValue & lFlag) != 0;
        }

        /// <summary>
        /// Determines whether one or more bit fields are set in the current instance.
        /// Note that if the value parameter is 0, this method returns true.
        /// </summary>
        /// <param name="variable">variable.</param>
        /// <param name="value">An enumeration flag.</param>
        /// <returns></returns>
        public static bool HasFlag(this Enum variable, Enum value)
        {
            if (variable == null)
                return false;

            if (value == null)
                throw new ArgumentNullException("value");

            // Comparing bits across different enum types would give a meaningless result, so it is
            // rejected up front.
            if (variable.GetType() != value.GetType()) {
                throw new ArgumentException(string.Format(
                    "Enumeration type mismatch. The flag is of type '{0}', was expecting '{1}'.",
                    value.GetType(), variable.GetType()));
            }

            // Every requested bit must be present. Example: variable 0b0111 with value 0b0101
            // gives 0b0101 == 0b0101, so true. A value of 0 is always true.
            ulong flagBits = Convert.ToUInt64(value);
            // Convert.ToUInt64 throws OverflowException for a negative underlying value.
            return ((Convert.ToUInt64(variable) & flagBits) == flagBits);
        }

        /// <summary>
        /// Return IEnumerable<string/> containing all values present within the provided enumeration value.
        /// This extension is only valid for flag enumerations.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>A collection of applicable enumeration flags.</returns>
        public static IEnumerable<string> ToIEnumerableString(this Enum value)
        {
            IEnumerable<string> empty = Enumerable.Empty<string>();

            if (value == null) {
                return empty;
            }

            // Return if we're not flags...
            if (value.GetType().GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0) {
                return empty;
            }

            // return an IEnumerable<string/>
            return value.ToString().Split(',').Select(i => i.Trim());
        }

        /// <summary>
        /// Return IEnumerable<TEnum/> containing the enum value of TEnum for each key
        /// Invokes GetEnumFromKey<U/> for each value
        /// </summary>
        /// <param name="values">The values.</param>
        /// <returns></returns>
        public static IEnumerable<TEnum> GetEnumFromKey<TEnum>(this IEnumerable<string> values)
        {
            // A null input yields one default element, not an empty sequence.
            if (values == null) {
                yield return default(TEnum);
                yield break;
            }

            foreach (string val in values) {
                yield return GetEnumFromKey<TEnum>(val);
            }
        }

        public static string GetEnumDescription(this Enum value)
        {
            // The fallback is ToString(); a null value goes on to throw inside the try, is logged,
            // and "<null>" is returned.
            string str = value == null ? "<null>" : value.ToSafeString();

            try {
                // GetField returns null for an undefined or combined value; the resulting
                // exception is logged and the fallback string is kept.
                FieldInfo field = value.GetType().GetField(value.ToString());
                DescriptionAttribute[] attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Count() > 0) {
                    str = attributes[0].Description;
                }
            } catch (Exception e) {
                logger.Error(source, string.Format("GetEnumDescription failed for value '{0}'", value), e);
            }

            return str;
        }

        public static string GetEnumKeyAttribute(Enum value)
        {
            string str = value.ToString();
            // Unlike GetEnumDescription, nothing is caught here, so an undefined value throws
            // NullReferenceException on field.
            FieldInfo field = value.GetType().GetField(value.ToString());
            KeyAttribute[] attributes = (KeyAttribute[])field.GetCustomAttributes(typeof(KeyAttribute), false);

            if (attributes != null && attributes.Count() > 0) {
                str = attributes[0].Key;
            }

            return str;
        }

        public static string GetEnumStringAttribute(this Enum value)
        {
            string str = value.ToString();
            FieldInfo field = value.GetType().GetField(value.ToString());
            StringAttribute[] attributes = (StringAttribute[])field.GetCustomAttributes(typeof(StringAttribute), false);

            if (attributes != null && attributes.Count() > 0) {
                str = attributes[0].Key;
            }

            return str;
        }

        /// <summary>
        /// A missing attribute returns default(U), not null, so the nullable result is never null.
        /// </summary>
        public static U? GetEnumNullableAttributeValue<T, U>(Enum value) where T : ICustomAttribute<U> where U : struct
        {
            U result = default(U);
            var list = GetEnumMultiAttributeValue<T, U>(value);

            if (list.Count > 0) {
                result = list[0];
            }

            return result;
        }

        public static U GetEnumAttributeValue<T, U>(this Enum value) where T : ICustomAttribute<U>
        {
            U result = default(U);
            var list = GetEnumMultiAttributeValue<T, U>(value);

            if (list.Count > 0) {
                result = list[0];
            } else {
                // A missing attribute is only logged as a warning; callers get default(U).
                logger.WarnFormat(source, "Attribute {0} doesn't exist on {1}-{2} item", typeof(T), value.GetType(), value);
            }

            return result;
        }

        public static List<U> GetEnumMultiAttributeValue<T, U>(Enum value) where T : ICustomAttribute<U>
        {
            List<U> list = new List<U>();
            FieldInfo field = value.GetType().GetField(value.ToString());
            // All attributes of type T are returned in reflection order; an undefined value throws
            // NullReferenceException on field.
            T[] attributes = field.GetCustomAttributes(typeof(T), false).Cast<T>().ToArray<T>();

            if (attributes != null && attributes.Count() > 0) {
                foreach (var att in attributes) {
                    list.Add(att.Key);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the default value if no enum matches the key
        /// </summary>
        public static U GetEnumFromKey<U>(string value)
        {
            U result = default(U);

            foreach (Enum eVal in Enum.GetValues(typeof(U))) {
                // Case-insensitive match on the key attribute, or on the member name when it has
                // none; the first match wins.
                if (string.Compare(GetEnumKeyAttribute(eVal), value, true) == 0) {
                    // Parse by name rather than a cast so U can be a generic type parameter
                    // without an enum constraint.
                    result = (U)Enum.Parse(typeof(U), eVal.ToString());
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the default value if no enum matches the string
        /// </summary>
        public static U GetEnumFromString<U>(this string value)
        {
            U result = default(U);

            foreach (Enum eVal in Enum.GetValues(typeof(U))) {
                if (string.Compare(GetEnumStringAttribute(eVal), value, true) == 0) {
                    result = (U)Enum.Parse(typeof(U), eVal.ToString());
                    break;
                }
            }

            return result;
        }
    }
}
