/*
 * URL classifications tagged with display text, numbered 0 to 11 plus Bad at -1; numbers differ
 * from IPClassification for members with the same name.
 */
using ValteTra.Attribute;

namespace ReputationProvider.Entities.TC.Enum
{
    public enum URLClassification
    {
        [StringAttribute("N/A")]
        None = 0,

        [StringAttribute("Unclassified")]
        Unclassified = 1,

        [StringAttribute("Adware")]
        Adware = 2,

        /// <summary>
        /// Volatile displays as Volatile Website, so member names and display text do not always
        /// match.
        /// </summary>
        [StringAttribute("Volatile Website")]
        Volatile = 3,

        [StringAttribute("Benign")]
        Benign = 4,

        [StringAttribute("CnC Server")]
        CnC = 5,

        [StringAttribute("Compromised Website")]
        CompromisedWebsite = 6,

        [StringAttribute("Phishing")]
        Phishing = 7,

        [StringAttribute("Infecting Website")]
        InfectingWebsite = 8,

        [StringAttribute("Infecting URL")]
        InfectingURL = 9,

        [StringAttribute("Hosting")]
        Hosting = 10,

        [StringAttribute("Parked")]
        Parked = 11,

        [StringAttribute("Bad")]
        Bad = -1
    }
}
