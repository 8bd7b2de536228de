/*
 * Reads and writes the updater's registry values through the shared registry helper, all under one
 * fixed Updater key opened via OpenKey_Software_x86. The static product selection made by
 * SetProduct decides whether status, product version and update version live directly under that
 * key or under a subkey named after the product. SetProduct must therefore run before those calls,
 * and its choice holds for every later caller in the process. Proxy, blade mask, service and
 * updater messages and the execution path ignore the selected product and sit at fixed locations.
 * Most writers also log the value through CallbackLogManager.
 */
using System;
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using EPNetUpdater.Config;
using Microsoft.Win32;
using EPNetUpdater.Engine;
using System.Collections.Generic;
using System.IO;
using Constants = EPNetUpdater.Config.Constants;

namespace EPNetUpdater.Helper
{
    public class RegistryHelper
    {
        #region members
        /// <summary>
        /// Type passed to every log call as the message source.
        /// </summary>
        private static Type _source;
        /// <summary>
        /// Product chosen by the last SetProduct call; it appears only in the status log line,
        /// while _productRoot decides where values go.
        /// </summary>
        private static Constants.Product _product;
        /// <summary>
        /// Subkey appended to the Updater key for per-product values; it is empty for SBA, and
        /// Path.Combine then returns the Updater key itself.
        /// </summary>
        private static string _productRoot;
        #endregion

        #region ctor

        /// <summary>
        /// Runs once before first use, so per-product calls made without any SetProduct call target
        /// the SBA location.
        /// </summary>
        static RegistryHelper()
        {
            _source = typeof(RegistryHelper);
            SetProduct(Constants.Product.SBA);
        }

        #endregion ctor

        public static void SetProduct(Constants.Product product)
        {
            _product = product;
            // Example: SBA gives "" and its values go straight under the Updater key; any other
            // product P gives "P" and its values go under Updater\P, using the enum name verbatim
            // as the key name.
            _productRoot =  (product == Constants.Product.SBA) ? "" : product.ToString();
        }

        /// <summary>
        /// Stores the enum's string attribute, which GetStatus turns back into an EngineStatus with
        /// EnumHelper.GetEnumFromString.
        /// </summary>
        public static void SetStatus(EngineStatus status)
        {
            CallbackLogManager.Instance.InfoFormat(_source, "Application status for product {0}: {1}", _product.ToString(), status);
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "Status", EnumHelper.GetEnumStringAttribute(status));
        }

        public static EngineStatus GetStatus()
        {
            string status = (string) ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "Status");
            if (status != null)
            {
                return EnumHelper.GetEnumFromString<EngineStatus>(status);
            }
            else
            {
                // A missing Status value is read as Succeeded, so a product that never recorded a
                // status reports success.
                return EngineStatus.Succeeded;
            }
        }

        public static void SetProductVersion(string version)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Product version set to: {0}", version);
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "ProductVersion", version);
        }

        /// <summary>
        /// The stored version comes back in lower case; as in the other getters, the cast throws
        /// InvalidCastException if the value exists but is not a string.
        /// </summary>
        public static string GetProductVersion()
        {
            string productVersion = (string)ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "ProductVersion");
            if(string.IsNullOrEmpty(productVersion))
            {
                // A null or empty value falls back to the release name two levels above the
                // Updater key, which may itself yield null.
                return GetDefaultProductVersion();
            }
            else
            {
                return productVersion.ToLower();
            }
        }

        /// <summary>
        /// Reads ReleaseName regardless of the selected product; an empty value becomes null rather
        /// than an empty string, so callers need only a null check.
        /// </summary>
        public static string GetDefaultProductVersion()
        {
            string productVersion = (string)ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security", "ReleaseName");
            if (string.IsNullOrEmpty(productVersion))
            {
                return null;
            }
            else
            {
                return productVersion.ToLower();
            }
        }

        public static void SetDefinitionVersion(string version)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Update version set to: {0}", version);
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "UpdateVersion", version);
        }

        /// <summary>
        /// Reads what SetDefinitionVersion writes under UpdateVersion; unlike the product version
        /// it keeps its case and may be null.
        /// </summary>
        public static string GetUpdateDefinitionVersion()
        {
            return (string) ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), Path.Combine("WeldeVel\\Endpoint Security\\TPCommon\\Updater", _productRoot), "UpdateVersion");
        }

        /// <summary>
        /// Proxy values are shared by all products because they use the Updater key without
        /// _productRoot; ClearLastWorkingProxy deletes the value instead of blanking it.
        /// </summary>
        public static string GetLastWorkingProxy()
        {
            return (string) ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater", "LastWorkingProxy");
        }

        public static void SetLastWorkingProxy(string proxy)
        {
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater", "LastWorkingProxy", proxy);
        }

        public static void ClearLastWorkingProxy()
        {
            ValteTra.Helper.RegistryHelper.DeleteValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater", "LastWorkingProxy");
        }

        /// <summary>
        /// A null or empty mask is logged as None but is still written exactly as given, and it is
        /// not per product.
        /// </summary>
        public static void SetBladeMask(string timeAndBladesMask)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Set SBA BladeMask and time to: {0}", string.IsNullOrEmpty(timeAndBladesMask) ? "None" : timeAndBladesMask);
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater", "UpdatingBlades", timeAndBladesMask);
        }

        /// <summary>
        /// Only services that have a value under the ServiceMsg subkey are returned; services
        /// without one are left out rather than mapped to null.
        /// </summary>
        public static Dictionary<string, string> GetServiceMsg(IEnumerable<string> serviceNames)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Getting services messages");
            Dictionary<string, string> servicesMsg = new Dictionary<string, string>();
            foreach (string serviceName in serviceNames)
            {
                string msg = (string) ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater\\ServiceMsg", serviceName);
                // Empty strings pass this check, so services blanked by ClearServiceMsg appear
                // with an empty message. Names must be distinct, because Dictionary.Add throws on
                // a repeated key.
                if(msg != null)
                {
                    servicesMsg.Add(serviceName, msg);
                }
            }
            return servicesMsg;
        }

        public static void ClearServiceMsg(IEnumerable<string> serviceNames)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Clearing old services messages");
            foreach (string serviceName in serviceNames)
            {
                // Clearing writes an empty string for each service instead of deleting the value.
                ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater\\ServiceMsg", serviceName, string.Empty);
            }
        }

        public static void SendUpdaterMsg(string msg)
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Set updater notification message: {0}", msg);
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater\\UpdaterMsg", "Message", msg);
        }

        /// <summary>
        /// Expands %ProgramFiles% at call time and stores the full executable path in
        /// UpdaterExecutePath; the same expansion is done twice, once for the log and once for the
        /// write.
        /// </summary>
        public static void NotifyTEAboutUpdaterExecution()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "Setting updater execution path to {0}", Environment.ExpandEnvironmentVariables("%ProgramFiles%\\WeldeVel\\Endpoint Security\\TPCommon\\Updater\\Updater\\EPNetUpdater.exe"));
            ValteTra.Helper.RegistryHelper.SetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false, RegistryView.Default), "WeldeVel\\Endpoint Security\\TPCommon\\Updater", "UpdaterExecutePath", Environment.ExpandEnvironmentVariables("%ProgramFiles%\\WeldeVel\\Endpoint Security\\TPCommon\\Updater\\Updater\\EPNetUpdater.exe"));
        }
    }
}
