/*
 * Engine state, counting up from Unknown at zero, with a StringAttribute text equal to each
 * member's name; also the action a run takes: none, update or rollback.
 */
using ValteTra.Attribute;

namespace EPNetUpdater.Engine
{
    public enum EngineStatus
    {
        [StringAttribute("Unknown")]
        Unknown = 0,

        [StringAttribute("PrepareUpgrade")]
        PrepareUpgrade,

        [StringAttribute("PrepareRollBack")]
        PrepareRollBack,

        [StringAttribute("Running")]
        Running,

        [StringAttribute("Succeeded")]
        Succeeded,

        [StringAttribute("Failed")]
        Failed
    }

    public enum EngineAction
    {
        None = 0,
        Update,
        Rollback

    }
}
