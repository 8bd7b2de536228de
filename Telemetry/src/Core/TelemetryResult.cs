namespace Telemetry.Core
{
    public enum TelemetryResult
    {
        /// <summary>
        /// Success is 0; the other codes follow in declaration order, so reordering changes their
        /// numeric values.
        /// </summary>
        Success = 0,
        SerializationFailure, // Was not able to serialize a request to JSON
        NetIoFailure,         // Was not able to send (Network failure is an example)
        ServerReject,         // Successfully sent a request, but it was rejected by telemetry server;
        OtherFailure          // Any kind of failure that, was not specified should be reported with this enum. 
    }
}
