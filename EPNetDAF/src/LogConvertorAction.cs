/*
 * Actions for log records. Each carries a string attribute whose text differs from its enum
 * number; for example, Allow is 0 but tagged "43".
 */
using ValteTra.Attribute;

namespace EPNetDAF
{
    public enum LogConvertorAction
    {
        [StringAttribute("43")]
        Allow = 0,
        [StringAttribute("32")]
        Quarantine = 1,
        [StringAttribute("34")]
        Detect = 2,
        [StringAttribute("42")]
        Prevent = 3,
        [StringAttribute("44")]
        Inform = 4,
        [StringAttribute("46")]
        Ask = 5,
        [StringAttribute("61")]
        Extract = 6
    }
}
