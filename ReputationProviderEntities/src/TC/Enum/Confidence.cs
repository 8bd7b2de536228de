/*
 * Confidence levels 0 to 3, each tagged with its display text; None, shown as N/A, is the default
 * 0.
 */
using ValteTra.Attribute;

namespace ReputationProvider.Entities.TC.Enum
{
    public enum Confidence
    {

        [StringAttribute("N/A")]
        None = 0,

        [StringAttribute("Low")]
        Low = 1,
        [StringAttribute("Medium")]
        Medium = 2,
        [StringAttribute("High")]
        High = 3,
    }
}
