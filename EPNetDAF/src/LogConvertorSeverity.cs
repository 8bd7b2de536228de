/*
 * Severity levels. AddHeader writes the string attribute, which here matches each level's number.
 */
using ValteTra.Attribute;

namespace EPNetDAF
{
    public enum LogConvertorSeverity
    {
        [StringAttribute("0")]
        NA = 0,
        [StringAttribute("1")]
        Low = 1,
        [StringAttribute("2")]
        Medium = 2,
        [StringAttribute("3")]
        High = 3,
        [StringAttribute("4")]
        Critical = 4
    }
}
