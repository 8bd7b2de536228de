/*
 * Telemetry codes for execution status, with explicit consecutive values.
 */
namespace EPNetUpdater.Misc
{
    public enum TelemetryInformation
    {
        ExecutionStatus = 122000,
        ExecutionStatusNew = 122001
    }
}
