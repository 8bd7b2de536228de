/*
 * Telemetry codes for crash and exception events, plus LastSavedNumber, all with explicit values.
 */
using System;

namespace EPNetUpdater.Misc
{
    public enum TelemetryStability
    {
        Crash = 22000,
        Exception = 22001,
        LastSavedNumber = 22999
    }
}
