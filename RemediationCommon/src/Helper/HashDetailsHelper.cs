/*
 * Fills in whichever of SHA1 and MD5 a HashDetails value still lacks, computing it from bytes or
 * from a file path. The result is written back through ref, so the caller's own copy is updated.
 */
using System;
using RemediationCommon.Entities;
using ValteTra.Helper;

namespace RemediationCommon.Helper
{
    public class HashDetailsHelper
    {
        public static void GetHashDetails(byte[] bytes, ref HashDetails knownHashes)
        {
            // Null and empty both count as missing. A hash that is already set is kept and never
            // recomputed.
            if (string.IsNullOrEmpty(knownHashes.Sha1))
            {
                knownHashes.Sha1 = HashHelper.ComputeSHA1(bytes);
            }
            if (string.IsNullOrEmpty(knownHashes.Md5))
            {
                knownHashes.Md5 = HashHelper.ComputeMD5(bytes);
            }
        }

        public static void GetHashDetails(string file, ref HashDetails knownHashes)
        {
            if (string.IsNullOrEmpty(knownHashes.Sha1))
            {
                knownHashes.Sha1 = HashHelper.ComputeSHA1(file);
            }
            if (string.IsNullOrEmpty(knownHashes.Md5))
            {
                knownHashes.Md5 = HashHelper.ComputeMD5(file);
            }
        }

        public static bool TryGetHashDetails(string file, ref HashDetails knownHashes)
        {
            try
            {
                GetHashDetails(file, ref knownHashes);
                // On failure the caller's value may still hold a SHA1 that was set before the MD5
                // step threw.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
