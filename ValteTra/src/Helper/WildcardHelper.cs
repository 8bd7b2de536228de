using System.IO;
using System.Text.RegularExpressions;

namespace ValteTra.Helper
{
    /// <summary>
    /// Wildcard patterns ('*' and '?') of paths, as exclusions write them.
    /// </summary>
    public static class WildcardHelper
    {
        /// <summary>
        /// An anchored regular expression that matches what the wildcard pattern matches.
        /// </summary>
        public static string WildcardToRegex(this string pattern)
        {
            return "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        public static bool IsPatternMatchAll(this string pattern)
        {
            return !string.IsNullOrEmpty(pattern) && pattern.Trim('*', '.', '\\') == string.Empty && pattern.Contains("*");
        }

        public static bool IsValidPattern(string pattern)
        {
            return !string.IsNullOrWhiteSpace(pattern) && pattern.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }

        /// <summary>"C:\dir" gives "C:\dir\*".</summary>
        public static string EndPathWithBackslashAndStar(this string path)
        {
            return path.TrimEnd('*').TrimEnd('\\') + @"\*";
        }

        /// <summary>"a.exe" gives "*\a.exe".</summary>
        public static string BeginPathWithStarAndBackSlash(this string path)
        {
            return @"*\" + path.TrimStart('*').TrimStart('\\');
        }

        /// <summary>"exe" and ".exe" give "*.exe".</summary>
        public static string BeginPathWithStarAndDot(this string path)
        {
            return "*." + path.TrimStart('*').TrimStart('.');
        }
    }
}
