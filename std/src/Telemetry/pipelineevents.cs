//Doesnt have a nameapce as its used by C++/CLI managed C++ while using Common_CLI dll
//Native Contract that needs to be maintained
public enum TelemetryEventType
{
    /// <summary>
    /// Sits next to the Telemetry weekly code and must stay distinct from it.
    /// </summary>
    AB_TELEMETRY_TYPE_CRASH = 0x1925b,
    EFR_TELEMETRY_TYPE_CRASH = 0x1006,
}

namespace Telemetry
{
    //Follow cpp file PipelineEvent.cxx
    public enum TelemetryEventType
    {
       AB_TELEMETRY_TYPE_BOT_NOTFOUND = 0x19258,
       AB_TELEMETRY_TYPE_BOT_FOUND = 0x19259,
       AB_TELEMETRY_TYPE_WEEKLY = 0x1925a,
       EFR_TELEMETRY_TYPE_BACKUP_PERFORMANCE = 0x1970a,
       EFR_TELEMETRY_TYPE_BACKUP_PURGE = 0x1970b,
       EFR_TELEMETRY_TYPE_ACTVITY_INFO = 0x19641,
       EFR_TELEMETRY_TYPE_VERSION_INFO = 0x19642,
       EFR_TELEMETRY_TYPE_POLICY_CHANGES = 0x19643,
       EFR_TELEMETRY_TYPE_NETWORK_ACTIVITY = 0x19644,
       EFR_TELEMETRY_TYPE_ERRORS = 0x19645,
       EFR_TELEMETRY_TYPE_PERFORMANCE = 0x19646,
    }
}
