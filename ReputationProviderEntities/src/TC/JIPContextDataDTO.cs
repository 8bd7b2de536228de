/*
 * IP context part of an IP reply: location, malware family, AS number and AS owner.
 */
using Newtonsoft.Json;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Entities;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC
{
    public class JIPContextDataDTO : JRepObject, System.IEquatable<JIPContextDataDTO>
    {
        /// <summary>
        /// location
        /// </summary>
        public JIPLocation Location { get; set; }

        /// <summary>
        /// "malware_family": "JS.Downloader",
        /// </summary>
        public string MalwareFamily { get; set; }

        /// <summary>
        /// "as": 9299
        /// </summary>
        public double Asn { get; set; }

        /// <summary>
        /// "as_owner": "PLDT"
        /// </summary>
        public string AsOwner { get; set; }

        /// <summary>
        /// Starts Location as an empty JIPLocation so its fields can be set without a null check;
        /// the strings stay null.
        /// </summary>
        public JIPContextDataDTO()
        {
            Location = new JIPLocation();
        }

        /// <summary>
        /// Null gives false; compares malware family, AS number exactly as a double and AS owner,
        /// leaving location out.
        /// </summary>
        public bool Equals(JIPContextDataDTO other)
        {
            return other != null
                && this.MalwareFamily == other.MalwareFamily
                && this.Asn == other.Asn
                && this.AsOwner == other.AsOwner;
        }
    }
}
