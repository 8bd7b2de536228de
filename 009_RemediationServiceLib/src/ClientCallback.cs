using System;
using System.Collections.Generic;
using RemediationServiceContractLib;
using ValteTra.Helper.Log;

namespace RemediationServiceLib
{
    /// <summary>
    /// The callback channels of the subscribed clients; each notification goes to all of them, and
    /// a channel that fails is dropped.
    /// </summary>
    internal static class ClientCallback
    {
        private static readonly Type _source = typeof(ClientCallback);
        private static readonly List<IRemediationClientCallback> _callbacks = new List<IRemediationClientCallback>();

        public static void Subscribe(IRemediationClientCallback callback)
        {
            lock (_callbacks)
            {
                if (!_callbacks.Contains(callback))
                {
                    _callbacks.Add(callback);
                }
            }
        }

        public static void Notify(RequestInfo requestInfo)
        {
            IRemediationClientCallback[] callbacks;
            lock (_callbacks)
            {
                callbacks = _callbacks.ToArray();
            }

            foreach (var callback in callbacks)
            {
                try
                {
                    callback.Notify(requestInfo);
                }
                catch (Exception ex)
                {
                    _source.InfoFormat("Dropping a client callback that failed: {0}", ex.Message);
                    lock (_callbacks)
                    {
                        _callbacks.Remove(callback);
                    }
                }
            }
        }
    }
}
