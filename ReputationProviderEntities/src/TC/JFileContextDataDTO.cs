/*
 * File context part of a hash reply: malware family, protection name, malware types, related
 * similar files, an ssdeep hash and a reputation verdict. No constructor sets the collections or
 * nested objects, so they stay null until assigned.
 */
using FR.Entities;
using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Entities;
using ReputationProvider.Entities.TC.Enum;
using System.Collections.Generic;

namespace ReputationProvider.Entities.TC
{
    public class JFileContextDataDTO : JRepObject, System.IEquatable<JFileContextDataDTO>
    {
        /// <summary>
        ///  "malware_family": "VMProtect",
        /// </summary>
        public string MalwareFamily { get; set; }

        /// <summary>
        /// "protection_name": "Trojan.Win32.Generic",
        /// </summary>
        public string ProtectionName { get; set; }

        /// <summary>
        /// "malware_types": [
        ///     "Trojan"
        /// ],
        /// </summary>
        public IEnumerable<string> MalwareTypes { get; set; }

        /// <summary>
        /// "file_relationship"
        /// </summary>
        public JFileRelatedResources RelatedFiles { get; set; }

        /// <summary>
        /// "ssdeep": "192:XSV3hsYev/oqSalIqTDymU2oCnlkWSslgMgkc4n8DKmWwM8p5IWz4xnI:A3hs1eoqlQDh2olkqs2Mgp5959wMT+4 "
        /// </summary>
        public string SsdeepHash { get; set; }

        /// <summary>
        /// Verdict object nested in the context; it takes no part in equality.
        /// </summary>
        public JReputationDataDTO TCVerdict { get; set; }

        /// <summary>
        /// Null gives false; otherwise only malware family, protection name and ssdeep hash are
        /// compared, as ordinal string equality, so malware types, related files and verdict are
        /// ignored.
        /// </summary>
        public bool Equals(JFileContextDataDTO other)
        {
            return other != null
                && this.MalwareFamily == other.MalwareFamily
                && this.ProtectionName == other.ProtectionName
                && this.SsdeepHash == other.SsdeepHash;
        }
    }
}
