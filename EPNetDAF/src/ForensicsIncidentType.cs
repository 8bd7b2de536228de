/*
 * Incident kinds taken by ReportIncident, with fixed values 2 and 11.
 */
namespace EPNetDAF
{
	public enum ForensicsIncidentType
	{		
		AntiMalware = 2,
		ThreatEmulation = 11,
	}
}
