/*
 * An Exclusion turns a wildcard pattern into a compiled, case-insensitive regex once, at
 * construction. The ExclusionType decides how the pattern is normalized first, after environment
 * variables are expanded. Match then tests input against that fixed regex, and MatchAll tests the
 * stored pattern itself.
 */
using ValteTra.Helper;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteTra.Entities
{
    /// <summary>
    /// The flag values are distinct powers of two so they can combine. The Exclusion constructor
    /// switches on exact values, though, so a combined type such as File|Folder gets no
    /// normalization.
    /// </summary>
    [Flags]
    public enum ExclusionType
    {
        None = 0,
        File = 1,
        FileExtension = 2,
        Folder = 4,
        SignerCertificate = 8,
        Hash = 16
    }

    public class Exclusion
    {
        private static Type _source = typeof(Exclusion);
        private Regex _regex;

        public ExclusionType Type { get; private set; }
        /// <summary>
        /// Setting Pattern after construction does not rebuild _regex. Match keeps using the
        /// original pattern, while MatchAll and ExclusionComparer see the new one.
        /// </summary>
        public string Pattern { get; internal set; }

        public Exclusion(string pattern, ExclusionType type = ExclusionType.None, RegexOptions options = RegexOptions.Compiled | RegexOptions.IgnoreCase)
        {
            Type = type;

            // Expand env vars for whole pattern
            string path = Environment.ExpandEnvironmentVariables(pattern);

            switch (type)
            {
                case ExclusionType.Folder:
                    path = path.EndPathWithBackslashAndStar();
                    break;
                case ExclusionType.File:
                    // Expand Relative paths from user input
                    if (!PathHelper.IsPathRooted(path))
                        path = path.BeginPathWithStarAndBackSlash();
                    break;
                case ExclusionType.FileExtension:
                    path = path.BeginPathWithStarAndDot();
                    break;
            }

            Pattern = path;
            _regex = new Regex(Pattern.WildcardToRegex(), options);
        }


        public Match Match(string input)
        {
            return _regex.Match(input);
        }

        public bool MatchAll()
        {
            return Pattern.IsPatternMatchAll();
        }
    }
}
