/*
 * Payload kinds, each tagged with a string attribute naming it.
 */
using ValteTra.Attribute;

namespace EPNetDAF
{
    public enum PayloadType
    {
        [StringAttribute("INCIDENT_REPORT")]
        IncidentReport,
        [StringAttribute("EFR_INCIDENT_REPORT")]
        EFRIncidentReport
    }
}
