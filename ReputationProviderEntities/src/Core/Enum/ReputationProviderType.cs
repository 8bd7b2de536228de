/*
 * Flag set naming reputation providers; each distinct member is a power of two, so values combine
 * bitwise.
 */
using System;
using System.ComponentModel;

namespace ReputationProvider.Entities.Core.Enum
{

    [Flags]
    public enum ReputationProviderType
    {
        [Obsolete("Not in use anymore")]
        [Description("Virus total provider - https://www.virustotal.com/")]
        VirusTotal = 1,

        [Description("Bit9 provider - https://www.carbonblack.com/")]
        Bit9 = 2,

        [Description("Threat Cloud Northwind provider")]
        TreatCloud = 4,

        /// <summary>
        /// TC is an alias with the same value, 4, as TreatCloud.
        /// </summary>
        TC = TreatCloud,

        [Description("WildFire provider")]
        WF = 8,

        /// <summary>
        /// All is 2 + 4 = 6, the same as Bit9 | TreatCloud, so it leaves out VirusTotal (1) and WF
        /// (8).
        /// </summary>
        All = Bit9 + TreatCloud,
    }
}
