/*
 * Maps a Windows service name to the process hosting it through a WMI query on Win32_Service, and
 * toggles a registry value, AllowProcessStopService, that the stop logic sets around its stop
 * calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using ValteTra.Helper.Log;
using Microsoft.Win32;

namespace ValteTra.Helper.Service
{
    public class ServiceHelper
    {
        private static Type _source = typeof(ServiceHelper);
        /// <summary>
        /// Sets the registry value that allows TP to stop its services.
        /// </summary>
        /// <param name="value">should tp be allowed to stop his services</param>
        public static void SetRegStopServices(bool value)
        {
            // Written as the string "TRUE" or "FALSE", not as a numeric value.
            RegistryHelper.SetValueByPath(RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), @"WeldeVel\Endpoint Security", "AllowProcessStopService", value ? "TRUE" : "FALSE");
        }
        //Returns the process running the given service
        public static Process GetProcessByServiceName(string serviceName)
        {
            Process p = null;
            UInt32 processID = 0;
            // The name is escaped before it is put into the quoted WQL literal, so a quote or
            // backslash in it cannot end the literal early.
            string query = "SELECT PROCESSID FROM WIN32_SERVICE WHERE NAME = '" + EscapeWqlString(serviceName) + "'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            try
            {
                using (ManagementObjectCollection services = searcher.Get())
                foreach (ManagementObject currentService in services)
                {
                    processID = (uint)currentService["PROCESSID"];
                    // A stopped service reports ProcessId 0 and is skipped, so the result stays
                    // null. If several rows match, the last one with a non-zero id wins.
                    if (processID != 0)
                    {
                        p = Process.GetProcessById((int)processID);
                    }
                }
            }
            catch (Exception ex)
            {
                // WMI errors and a process that exited before GetProcessById are both logged here,
                // and the method returns null.
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to get processName from serviceName {0} - exception={1}", serviceName, ex.ToString());
            }
            return p;
        }

        public static string GetProcessNameFromServiceName(string serviceName)
        {
            var p = GetProcessByServiceName(serviceName);
            if(p != null)
            {
                return p.ProcessName;
            }

            return null;
        }

        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Backslashes are doubled before quotes are escaped; the other order would double the
            // backslash added in front of each quote. Example: a'b becomes a\'b, and a\b becomes
            // a\\b. Null becomes an empty string.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
