/*
 * Holds one stored row: its database Id and the saved request text.
 */
namespace Telemetry.OfflineTelemetry
{
    internal class OfflineTelemetry
    {
        public int Id { get; set; }
        public string TelemetryEntry { get; set; }
    }
}
