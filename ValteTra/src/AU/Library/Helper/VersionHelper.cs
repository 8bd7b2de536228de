/*
 * Compares two version strings through System.Version, returning false instead of throwing when
 * either string fails to parse.
 */
namespace AU.Library.Helper
{
    using System;

    public class VersionHelper
    {
        public static Boolean TryCompareVersions(String strA, String strB, out Int32 res)
        {
            res = 0;

            try
            {
                var verA = new Version(strA);
                var verB = new Version(strB);
                // Negative, zero or positive as A sorts before, equal to or after B.
                res = verA.CompareTo(verB);
                return true;
            }
            catch
            {
                return false;
            }
        } 
    }
}
