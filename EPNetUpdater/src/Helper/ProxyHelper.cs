/*
 * Finds a proxy for the update hosts and keeps it in static state. GetUpdaterProxy asks
 * GetProxyUri about three fixed hosts and, when that returns null, falls back to the last working
 * proxy stored in the registry. SaveProxy writes back the value GetUpdaterProxy last chose, so
 * nothing is saved before that call has run; ClearProxy empties the registry value but leaves
 * _proxy as it is.
 */
using System;
using EPNetUpdater.Config;
using ValteTra.Helper.Log;
using ValteTra.Helper;

namespace EPNetUpdater.Helper
{
    public class ProxyHelper
    {
        static Type _source = typeof(ProxyHelper);
        static string _proxy;
        public static string GetUpdaterProxy()
        {
            Uri working = ValteTra.Helper.ProxyHelper.GetProxyUri(new Uri[] {
                new Uri("http://dl3.vendor-updates.example"),                
                new Uri("http://downloads.vendor-updates.example"),
                new Uri("http://vendor-updates.example")
            });

            _proxy = working == null ? RegistryHelper.GetLastWorkingProxy() : working.AbsoluteUri;
            if (working == null && !string.IsNullOrEmpty(_proxy))
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Unable to find proxy, using last working one {0}", _proxy);
            }
            return _proxy;
        }

        public static void SaveProxy()
        {
            if (_proxy != null)
                RegistryHelper.SetLastWorkingProxy(_proxy);
        }

        public static void ClearProxy()
        {
            RegistryHelper.ClearLastWorkingProxy();
        }        
    }
}
