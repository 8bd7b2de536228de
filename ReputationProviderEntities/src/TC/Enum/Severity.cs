/*
 * Severity levels 0 to 4 with display text; the same scale as Confidence with Critical added at 4.
 */
using ValteTra.Attribute;

namespace ReputationProvider.Entities.TC.Enum
{
    public enum Severity
    {

        [StringAttribute("N/A")]
        None = 0,

        [StringAttribute("Low")]
        Low = 1,
        [StringAttribute("Medium")]
        Medium = 2,
        [StringAttribute("High")]
        High = 3,
        [StringAttribute("Critical")]
        Critical = 4
    }
}
