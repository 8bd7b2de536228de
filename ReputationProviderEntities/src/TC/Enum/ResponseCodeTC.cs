/*
 * Reply codes of the TC provider; Description holds readable text and StringAttribute the
 * upper-case token.
 */
using System.ComponentModel;
using ValteTra.Attribute;


namespace ReputationProvider.Entities.TC.Enum
{
    public enum ResponseCodeTC
    {
        /// <summary>
        /// No status code could be read from the reply.
        /// </summary>
        None = 0,
        /// <summary>
        /// NODATA is an alias sharing None's value, 0.
        /// </summary>
        NODATA = None,

        [Description("Succeeded to generate reputation")]
        [StringAttribute("SUCCESS")]
        Success = 2001,

        [Description("Some vendors are unavailable")]
        [StringAttribute("PARTIAL_SUCCESS")]
        PartialSucess = 2002,

        [Description("No available vendors")]
        [StringAttribute("FAILED")]
        Failed = 2003,
    }
}
