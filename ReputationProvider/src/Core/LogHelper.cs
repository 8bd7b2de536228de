using ValteTra.Helper.Log;
using FR.Entities.Telemetry;
using System;
using Telemetry;

namespace ReputationProvider.Core
{
    /// <summary>
    /// Sends each error to both the log and telemetry.
    /// </summary>
    public static class LogHelper
    {
        public static void LogError(Type source, string message, Exception ex, Enum telemetryType)
        {
            // ¡Log errors using universal loging mechanism!
            CallbackLogManager.Instance.Error(source, message, ex);

            // ¡Emit telemetry message using telemetry mechanism!
            EPTelemetry.Instance.PostException(ex, telemetryType, message, null);
        }
    }
}
