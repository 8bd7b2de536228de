/*
 * Starts and stops Windows services through ServiceController, waiting up to a caller-given
 * timeout for the target state and logging when nothing needs to change. It also writes a registry
 * flag under the key from RegistryHelper.OpenKey_Software_x86.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Management;

namespace ValteTra.ServicesHelper {
    public class ServicesHelper {
        private static Type _source = typeof(ServicesHelper);
        /// <summary>
        /// Refresh comes first so that Status reflects the live state. A service that is already
        /// running counts as success without calling Start. If the timeout elapses, WaitForStatus
        /// throws instead of returning false.
        /// </summary>
        public static bool StartService(ServiceController sc, TimeSpan timeout) {
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running) {
                CallbackLogManager.Instance.DebugFormat(_source,"{0} already running", sc.ServiceName);
                return true;
            }
            sc.Start();

            sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

            return (sc.Status == ServiceControllerStatus.Running);
        }

        public static bool StopService(ServiceController sc, TimeSpan timeout, int command) {
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Stopped) {
                CallbackLogManager.Instance.DebugFormat(_source, "{0} already stopped", sc.ServiceName);
                return true;
            }

            // Windows accepts custom control codes only from 128 to 255, so only such a command is
            // sent in place of Stop. Any other value, for example 0, falls back to a plain Stop.
            if (command > 127 && command < 256)
                sc.ExecuteCommand(command);
            else
                sc.Stop();

            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

            return (sc.Status == ServiceControllerStatus.Stopped);
        }
        /// <summary>
        /// The flag is written as a text value rather than a number.
        /// </summary>
        public static void SetRegStopServices(bool value)
        {
            var softwareKey = RegistryHelper.OpenKey_Software_x86(false);
            RegistryHelper.SetValueByPath
                (softwareKey, @"WeldeVel\Endpoint Security", "AllowProcessStopService", value ? "TRUE" : "FAlSE"); 
        }
    }
}
