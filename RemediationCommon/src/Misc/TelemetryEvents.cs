/*
 * Numeric event codes offset from Crash = 21000: for example, Exception is 21001, ExceptionV2
 * 21003 and LastSavedNumber 21999. Statistics codes sit 100000 higher, with Activity at 121000,
 * though Ping is 21002.
 */
namespace RemediationCommon.Misc
{
    public enum TelemetryStability
    {
        Crash = 21000,
        Exception = Crash + 1,
        ExceptionV2 = Crash + 3,
        DBState = Crash + 4,
        DBSync = Crash + 5,
        Remediation_DatabaseRepairSucceeded = Crash + 6,
        Remediation_DatabaseRollbackFailed = Crash + 7,
        LastSavedNumber = Crash + 999
    }

    public enum TelemetryStatistics
    {
        Ping = 21002,
        Activity = (int)TelemetryStability.Crash + 100000,
        IncidentStats = (int)TelemetryStability.Crash + 100001,
    }
}
