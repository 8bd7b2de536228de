/*
 * IP classifications, each tagged with display text; numbers differ from URLClassification for
 * members with the same name, so converting between the two by integer value would mismatch.
 */
using ValteTra.Attribute;

namespace ReputationProvider.Entities.TC.Enum
{
    public enum IPClassification
    {
        [StringAttribute("N/A")]
        None = 0,

        [StringAttribute("Unclassified")]
        Unclassified = 1,

        [StringAttribute("Adware")]
        Adware = 2,

        [StringAttribute("Volatile")]
        Volatile = 3,

        [StringAttribute("Benign")]
        Benign = 4,

        [StringAttribute("CnC Server")]
        CnC = 5,

        [StringAttribute("Compromised Server")]
        CompromisedServer = 6,

        [StringAttribute("Phishing")]
        Phishing = 7,

        [StringAttribute("Infection Source")]
        InfectionSource = 8,

        /// <summary>
        /// For example, Hosting is 9 here but 10 in URLClassification.
        /// </summary>
        [StringAttribute("Hosting")]
        Hosting = 9,

        [StringAttribute("Parked")]
        Parked = 10,

        [StringAttribute("Scanner")]
        Scanner = 11,

        [StringAttribute("Cryptominer")]
        Cryptominer = 12,

        [StringAttribute("Spam")]
        Spam = 13,

        [StringAttribute("Compromised Host")]
        CompromisedHost = 14,

        /// <summary>
        /// Bad is -1, outside the 0 to 14 run of the other members.
        /// </summary>
        [StringAttribute("Bad")]
        Bad = -1

    }
}
