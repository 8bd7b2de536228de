/*
 * Static text helpers: hex encoding both ways, an MD5 digest built on that hex encoding, chunking
 * and separator insertion, a read-only SecureString copy, and lenient number parsing. The parsers
 * turn any object into text with the invariant culture and return a default instead of throwing.
 * The methods stand alone except StringToMD5, which relies on ByteArrayToHexString for its output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ValteTra.Helper
{
    /// <summary>
    /// String conversions shared by the parts: hex, MD5, safe conversions of objects and strings.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Because extension calls are static, this works on a null reference and returns true for
        /// it.
        /// </summary>
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string ByteArrayToHexString(this byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            // Each byte becomes exactly two characters, so the capacity is exact: {0x0A, 0xFF}
            // gives "0AFF", in upper case because of X2.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static byte[] HexStringToByteArray(this string hex)
        {
            if (hex == null)
            {
                return null;
            }
            // Integer division drops an odd trailing character: "ABC" yields the single byte 0xAB.
            // Convert.ToByte throws FormatException on a non-hex pair.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// The MD5 of the UTF-8 text as hex, lower case unless upperCase is set.
        /// </summary>
        public static string StringToMD5(this string value, bool upperCase = false)
        {
            using (MD5 md5 = MD5.Create())
            {
                // A null value is hashed as the empty string. X2 already produces upper case, so
                // only the lower-case result needs ToLowerInvariant.
                string hex = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).ByteArrayToHexString();
                return upperCase ? hex : hex.ToLowerInvariant();
            }
        }

        public static IEnumerable<string> SplitBySize(this string value, int size)
        {
            for (int i = 0; i < value.Length; i += size)
            {
                // The last chunk holds whatever remains: "abcde" with size 2 gives "ab", "cd",
                // "e".
                yield return value.Substring(i, Math.Min(size, value.Length - i));
            }
        }

        /// <summary>
        /// Inserts the text after every interval characters, count times at most:
        /// ("001122334455", "-", 5, 2) gives "00-11-22-33-44-55".
        /// </summary>
        public static string StringInsertString(string value, string insert, int count, int interval)
        {
            var sb = new StringBuilder(value);
            // Each earlier insert shifts later positions by insert.Length, hence the (i - 1) *
            // insert.Length term. With interval 2 and "-", inserts land at 2, 5, 8, 11, 14. The
            // loop stops once a position reaches the end, so no separator is ever appended after
            // the last character.
            for (int i = 1; i <= count && i * interval + (i - 1) * insert.Length < sb.Length; i++)
            {
                sb.Insert(i * interval + (i - 1) * insert.Length, insert);
            }
            return sb.ToString();
        }

        public static string AppendIfNotPresent(this string value, string suffix)
        {
            // The comparison is ordinal, so case counts: "a.EXE" with suffix ".exe" still gets
            // ".exe" appended.
            return value.EndsWith(suffix, StringComparison.Ordinal) ? value : value + suffix;
        }

        public static SecureString ToSecureString(this string value)
        {
            var secure = new SecureString();
            // Null yields an empty SecureString rather than an exception.
            foreach (char c in value ?? string.Empty)
            {
                secure.AppendChar(c);
            }
            // Once read-only, callers cannot append to or change the returned string.
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The object's text, or an empty string for null.
        /// </summary>
        public static string ToSafeString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public static int ToSafeInt(this object value, int defaultValue = 0)
        {
            int result;
            // Convert.ToString turns null into an empty string, which fails to parse and gives
            // defaultValue. NumberStyles.Integer allows surrounding whitespace and a sign, but not
            // decimals or separators, so "12.5" and values beyond int range also give the default.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static long ToSafeLong(this object value, long defaultValue = 0)
        {
            long result;
            // Same rules as ToSafeInt, over the long range.
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static double ToSafeDouble(this object value, double defaultValue = 0)
        {
            double result;
            // NumberStyles.Float accepts a decimal point and an exponent ("1e3" gives 1000) but
            // not thousands separators, so "1,000" gives the default.
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }
    }
}
