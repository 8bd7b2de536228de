/*
 * Decides once whether the ValbezaConfiguration registry value equals 1, and caches the answer in
 * a nullable bool. A value assigned through ValbezaRegistryValue beforehand is used instead of
 * reading the registry. A missing value counts as false.
 */
using ValteTra.Helper.Log;
using Microsoft.Win32;
using log4net;

namespace ValteTra.Helper
{
    /// <summary>
    /// helper class for checking VALBEZA.
    /// </summary>
    public static class VALBEZAHelper
    {
        static object _lock = new object();
        static bool? isVALBEZAEnvironment = null;
        static object _valbezaRegistryValue = null;
        internal const string _valbezaComplianceRegistryName = "ValbezaConfiguration";
        internal static readonly int _valbezaEnabledValue = 1;

        internal static object ValbezaRegistryValue
        {
            get
            {
                return _valbezaRegistryValue;
            }
            set
            {
                _valbezaRegistryValue = value;
            }
        }   

        private static void GetVALBEZAFromRegistry()
        {
            lock (_lock)
            {
                if (_valbezaRegistryValue != null)
                {
                    // The (int) cast throws if the value is not a boxed integer.
                    // IsVALBEZAEnvironment catches that and caches false.
                    isVALBEZAEnvironment = (int)ValbezaRegistryValue == _valbezaEnabledValue;
                    return;
                }

                ValbezaRegistryValue = RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), @"WeldeVelRW\Endpoint Security", _valbezaComplianceRegistryName);
                if (ValbezaRegistryValue != null)
                {
                    isVALBEZAEnvironment = (int)ValbezaRegistryValue == _valbezaEnabledValue;
                    return;
                }

                isVALBEZAEnvironment = false;
            }
        }

        public static bool IsVALBEZAEnvironment()
        {
            // This check runs outside the lock, so concurrent first callers may each enter. The
            // lock then serialises their registry reads.
            if (!isVALBEZAEnvironment.HasValue)
            {
                try
                {
                    GetVALBEZAFromRegistry();
                }
                catch
                {
                    CallbackLogManager.Instance.Info(typeof(VALBEZAHelper), "exception reading valbeza registry");
                    // Any failure is cached as false, so the registry is not read again for the
                    // life of the process.
                    isVALBEZAEnvironment = false;
                }
            }

            return isVALBEZAEnvironment.Value;
        }         
    }
}
