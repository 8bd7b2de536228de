using System;
using System.Runtime.InteropServices;
using NETWORKLIST;
using ValteTra.Helper.Log;
using System.Runtime.InteropServices.ComTypes;

namespace ValteTra.Helper
{
    /// <summary>
    /// helper class for monitoring network changes
    /// done using interfaces supporting network events
    /// </summary>
    public class NetworkListManagerHelper : INetworkListManagerEvents, IDisposable
    {
        #region Public Methods
        /// <summary>
        /// if there is internet network
        /// </summary>
        public bool IsConnectedToInternet
        {
            get
            {
                return Nlm.IsConnectedToInternet;
            }
        }
        /// <summary>
        /// COM calls this through INetworkListManagerEvents, and only after RegisterEvents has
        /// advised this object. It turns the new flags into ConnectivityChangedEvent.
        /// </summary>
        public void ConnectivityChanged(NLM_CONNECTIVITY newConnectivity)
        {
            CallbackLogManager.Instance.Info(_source, "ConnectivityChanged!");
            var args = new ConnectivityChangedEventArgs()
            {
                Connectivity = newConnectivity
            };
            OnConnectivityChangedEvent(args);
        }
        public void RegisterEvents()
        {
            if (IsRegistered)
            {
                CallbackLogManager.Instance.Debug(_source, "already registered...nothing to do");
                return;
            }

            CallbackLogManager.Instance.Info(_source, "Register to INetworkListManagerEvents");
            // The cookie from Advise is the only handle Unadvise accepts, so m_icp and m_cookie
            // must be kept until UnregisterEvents runs.
            var cpc = (IConnectionPointContainer)this.Nlm;
            var g = typeof(INetworkListManagerEvents).GUID;
            cpc.FindConnectionPoint(ref g, out m_icp);
            m_icp.Advise(this, out m_cookie);
            // The flag is set only after Advise succeeds. If FindConnectionPoint or Advise throws,
            // it stays false and a later call tries again.
            IsRegistered = true;
        }

        /// <summary>
        /// stop listening to events
        /// </summary>
        public void UnregisterEvents()
        {
            // Calling this before registering, or calling it twice, does nothing.
            if (!IsRegistered)
            {
                CallbackLogManager.Instance.Debug(_source, "Already not registered...no need to unregister");
                return;
            }

            CallbackLogManager.Instance.Info(_source, "Unregister to INetworkListManagerEvents");
            m_icp.Unadvise(m_cookie);
            IsRegistered = false;
        }
       
        /// <summary>
        /// Event launcher for ConnectivityChangedEvent
        /// </summary>
        /// <param name="e">event parameters</param>
        protected virtual void OnConnectivityChangedEvent(ConnectivityChangedEventArgs e)
        {
            // Copying to a local keeps a subscriber that unsubscribes between the null check and
            // the call from causing a NullReferenceException.
            var handler = ConnectivityChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        /// <summary>
        /// This only unadvises the sink. A second call does nothing because UnregisterEvents checks
        /// IsRegistered.
        /// </summary>
        public void Dispose()
        {
            UnregisterEvents();
        }

       

        #endregion
        #region Private Members
        private Type _source = typeof(NetworkListManagerHelper);
        private IConnectionPoint m_icp;
        private int m_cookie;

        #endregion
        #region Constructors/Destructors
        public NetworkListManagerHelper()
        {
            //type of the network list manager CLSID
            var nlmCls = Marshal.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));

            //create it
            this.Nlm = (NetworkListManager)Activator.CreateInstance(nlmCls);
        }
        #endregion

        #region Event
        /// <summary>
        /// event triggered when the connectivity changed
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChangedEvent;
        #endregion
        #region Properties

        /// <summary>
        /// network list manager instance
        /// </summary>
        public INetworkListManager Nlm
        {
            get;
            private set;
        }

        public bool IsRegistered
        {
            get;
            private set;
        }
        #endregion

    }

    /// <summary>
    /// event args to the connectivity changed event
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        #region Propreties
        public NLM_CONNECTIVITY Connectivity { get; set; }
        #endregion
    }
    /// <summary>
    /// extension methods for the NLM_CONNECTIVITY enum
    /// </summary>
    public static class NetworkListExtensions
    {
        /// <summary>
        /// check if connected to internet
        /// </summary>
        public static bool IsConnectedToInternet(this NLM_CONNECTIVITY connectivity)
        {
            // The flags combine bits, so internet reachability over either IPv4 or IPv6 counts as
            // connected.
            return
                  ((connectivity & NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) != 0) ||
                  ((connectivity & NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET) != 0);
        }
    }
}
