using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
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
        /// <summary>
        /// One notification is sent at a time: under Mono a callback channel opens on its first
        /// send, and a second send while it opens fails.
        /// </summary>
        private static readonly object _sendLock = new object();

        public static void Subscribe(IRemediationClientCallback callback)
        {
            lock (_callbacks)
            {
                // One callback a session: the service is PerCall, so each call of a session may give
                // another object for the same callback channel.
                string session = ((IContextChannel)callback).SessionId;
                if (!_callbacks.Any(c => ((IContextChannel)c).SessionId == session))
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
                    lock (_sendLock)
                    {
                        callback.Notify(requestInfo);
                    }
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
