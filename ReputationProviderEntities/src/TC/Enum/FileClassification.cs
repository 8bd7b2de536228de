/*
 * File classifications numbered 0 to 8, each tagged with display text through StringAttribute;
 * JReputationDataDTO carries one as its verdict class.
 */
using System;
using ValteTra.Attribute;

namespace ReputationProvider.Entities.TC.Enum
{
    /// <summary>
    /// classification field of the file rep reponse
    /// </summary>
    public enum FileClassification
    {
        /// <summary>
        /// None is 0, the value an unset field holds, and displays as N/A.
        /// </summary>
        [StringAttribute("N/A")]
        None = 0,

        [StringAttribute("Unknown")]
        Unknown = 1,

        [StringAttribute("Unclassified")]
        Unclassified = 2,

        [StringAttribute("Adware")]
        Adware = 3,

        [StringAttribute("Riskware")]
        Riskware = 4,

        [StringAttribute("Malware")]
        Malware = 5,

        [StringAttribute("Benign")]
        Benign = 6,

        [StringAttribute("Cryptominer")]
        Cryptominer = 7,

        [StringAttribute("Phishing")]
        Phishing = 8,

    }
}
