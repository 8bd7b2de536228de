using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ValteTra.Helper
{
    public static class PathHelper
    {
        internal const int TIME_EMPTY = 0;
        internal const string ROW_ID = "-1";

        // The specified path, file name, or both must not exceed the system-defined maximum length. 
        // For example, for Win32-based applications, the path must not exceed MAX_PATH characters. 
        // An example is below
        // C:\Install\Program Files\Common Files\System\msadc\Templates\EN\Small Business\Accounting\Accounts Payable\Account Reconciliation.asp
        // can cause problems. Here are two fixes that I have used to get around this issue

        // Approach 1: remove spaces in folder names ...

        // Approach 2 (For .Net 2.0): Use the string \\?\ to extend the max_path for the given folder/filename.
        // For eg: C:\Install\Program Files\Common Files\System\msadc\Templates\EN\Small Business\Accounting\Accounts Payable\Account Reconciliation.asp
        // Becomes \\?\C:\Install\Program Files\Common Files\System\msadc\Templates\EN\Small Business\Accounting\Accounts Payable\Account Reconciliation.asp
        // Refer: http://msdn.microsoft.com/en-us/library/aa365247.aspx#maxpath for details from MSDN
        internal const int MAX_PATH = 259 /*Changed to 259 rather than 260 to handles spaces on which'll be replaced by _x0020_*/; 
        internal const string WIN32_EXTEND_MAX_PATH = "\\\\?\\";

        public static bool IsPathRooted(this string input)
        {
            // First check urls
            if (Uri.IsWellFormedUriString(input, UriKind.Absolute))
            {
                return true;
            }
            // Then use the .net classes
            return Path.IsPathRooted(input);
        }

        public static bool ContainsInvalidPathChars(string path)
        {
            // Escaping keeps characters such as backslash or ']' from changing the character
            // class.
            var chars = Regex.Escape(new string(Path.GetInvalidPathChars())); //#BF-379 - always check and remove some characters: they previously was accepted in path but throws exception when getting FullPath (ex: “, ”)
            var reg = new Regex("[" + chars + "]");

            return reg.IsMatch(path);

        }

        public static string GetDirectoryName(string path)
        {
            return PathHelper.GetDirectoryName(path, path);
        }


        public static bool IsSame(string path1, string path2)
        {
            // Trailing backslashes are trimmed so that "C:\a\" and "C:\a" compare equal, ignoring
            // case; Path.GetFullPath throws on invalid input.
            return string.Compare(Path.GetFullPath(path1).TrimEnd('\\'), Path.GetFullPath(path2).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static string GetDirectoryName(string path, string defaultValue)
        {
            string returnValue = null;
            { //try/catch path too long
                try
                {

                    // A null result, such as for a root path, becomes the default value.
                    returnValue = Path.GetDirectoryName(path) ?? defaultValue;

                }
                catch (PathTooLongException)
                {
                    try
                    {
                        int length = path.Length;

                        // Takes the directory of only the last 259 characters, then puts the
                        // untouched prefix back in front. A path shorter than 259 makes Substring
                        // throw and falls back to the default.
                        string tmpPath = path.Substring(length - PathHelper.MAX_PATH, PathHelper.MAX_PATH);
                        tmpPath = Path.GetDirectoryName(tmpPath);
                        returnValue = path.Substring(0, length - PathHelper.MAX_PATH) + tmpPath;
                    }
                    catch
                    {
                        returnValue = defaultValue;
                    }

                }
                catch (ArgumentException)
                {
                    //If GetDirectoryName can't determine the directory (like sbin://), use the default 
                    returnValue = defaultValue;
                }
                catch
                {
                    returnValue = defaultValue;
                }
            }
            return returnValue;
        }
    }
}
