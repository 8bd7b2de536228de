/*
 * Holds a hash pair for one file, plus an exclusion rule that extends the library Exclusion with a
 * flag for avoiding process termination.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ValteTra.Entities;
using ValteTra.Helper;

namespace RemediationCommon.Entities
{
    public struct HashDetails
    {
        public string Md5;
        public string Sha1;

        /// <summary>
        /// Returns only the non-null hashes, MD5 first. An empty string is still kept, and a value
        /// with neither hash set yields an empty list.
        /// </summary>
        public IEnumerable<string> ToIEnumerableString()
        {
            List<string> list = new List<string>();
            if (Md5 != null) list.Add(Md5);
            if (Sha1 != null) list.Add(Sha1);

            return list;
        }

        public override string ToString()
        {
            return string.Format("Md5={0}, Sha1={1}", Md5, Sha1);
        }
    }

    public class RemediationExclusion : Exclusion
    {
        public bool AvoidTerminateProcess;

        public RemediationExclusion (string pattern, bool avoidTerminate, ExclusionType type = ExclusionType.None, RegexOptions options = RegexOptions.None) : base(pattern, type, options)
        {
            AvoidTerminateProcess = avoidTerminate;
        }

        public override string ToString()
        {
            // Each result ends with a newline so several exclusions can be concatenated one per
            // line.
            return this.Type + " : " + this.Pattern + "\n";
        }
    }
}
