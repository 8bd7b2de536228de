/*
 * URL context part of a URL reply: malware family, filter categories, safe-browsing categories,
 * phishing details, protection name and a positives count.
 */
using FR.Entities;
using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Entities;
using ReputationProvider.Entities.TC.Enum;
using System.Collections.Generic;

namespace ReputationProvider.Entities.TC
{
    public class JURLContextDataDTO : JRepObject, System.IEquatable<JURLContextDataDTO>
    {

        /// <summary>
        ///  "malware_family": "VMProtect",
        /// </summary>
        public string MalwareFamily { get; set; }

        // "categories": [{            "id" : 0,           "name" : "Alcohol",           "description" : "Search engines for alcohol definitions, images, classifieds, opinion, recipes, etc"         }},
        public List<JURLFilterCategory> Categories { get; set; }
        public System.Collections.Generic.IEnumerable<string> GoogleSafeBrowsingCategories { get; set; }
        public JURLPhishing Phishing { get; set; }
        public string ProtectionName { get; set; }
        public int VTPositives { get; set; }

        /// <summary>
        /// Starts both lists and Phishing empty so callers can add to them without null checks; the
        /// two strings stay null and VTPositives stays 0.
        /// </summary>
        public JURLContextDataDTO()
        {
            Categories = new List<JURLFilterCategory>();
            Phishing = new JURLPhishing();
            GoogleSafeBrowsingCategories = new List<string>();
        }

        /// <summary>
        /// Null gives false; compares malware family, protection name and positives count only,
        /// ignoring categories and phishing.
        /// </summary>
        public bool Equals(JURLContextDataDTO other)
        {
            return other != null
                && this.MalwareFamily == other.MalwareFamily
                && this.ProtectionName == other.ProtectionName
                && this.VTPositives == other.VTPositives;
        }
    }
}
