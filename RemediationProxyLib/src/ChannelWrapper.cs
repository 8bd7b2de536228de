using RemediationServiceContractLib;
using System;
using System.ServiceModel;
using System.Security.Principal;

namespace RemediationProxyLib
{
    /// <summary>
    /// ChannelWrapper represents a communication channel with the Service. To create a channel an associated FactoryWrapper is needed.
    /// </summary>
    /// <remarks>
    /// The channel should be opened right after creation using the Open() method to raise events (e.g Opened, Closed).
    /// The channel may be closed outside using Close() method - it is recommended to have the channel created and closed by the same thread.
    /// </remarks> 
    class ChannelWrapper
    {
        private IContextChannel channel_;
        private FactoryWrapper factory_;
        private Object lock_ = new Object();

        public ChannelWrapper(FactoryWrapper factory)
        {
            factory_ = factory;
        }

        public void Open()
        {
            ((IClientChannel)RemediationChannel).Open();
        }
        public void Close()
        {
            lock (lock_)
            {
                if (channel_ != null)
                {
                    // A faulted channel cannot be closed gracefully, so it is aborted instead of
                    // calling Close.
                    if (channel_.State == CommunicationState.Faulted)
                    {
                        channel_.Abort();
                    }
                    else
                    {
                        try
                        {
                            if (channel_.State == CommunicationState.Opened)
                            {
                                ((IClientChannel)channel_).Close();
                            }
                            ((IDisposable)channel_).Dispose();
                        }
                        catch
                        {
                            // Close or Dispose can throw on a broken connection; Abort still
                            // releases the channel so the field can be cleared.
                            channel_.Abort();
                        }
                    }
                    // Clearing the field makes the next RemediationChannel access create a new
                    // channel, which is how reconnection happens.
                    channel_ = null;
                }
            }
        }
        public CommunicationState State
        {
            get
            {
                // Reading State goes through RemediationChannel, so after Close this creates a new
                // channel. Under Mono, building a duplex net.tcp channel connects at once and throws
                // while the service is down: the channel is then not opened.
                try
                {
                    return ((IClientChannel)RemediationChannel).State;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return CommunicationState.Faulted;
                }
            }
        }

        public event EventHandler Closed;
        public event EventHandler Opened;

        public IRemediationService RemediationChannel
        {
            get
            {
                lock (lock_)
                {
                    if (channel_ == null)
                    {
                        // Created lazily on first access, so after Close() sets the field to null
                        // the next access builds a fresh channel from the factory rather than
                        // reusing a closed or faulted one.
                        channel_ = (IContextChannel)factory_.CreateChannel();
                        // State handlers are attached to each new channel, because a replaced
                        // channel does not carry over the handlers of the previous one.
                        SetChannelStateChangedEvent(ref channel_);
                    }

                    return (IRemediationService)channel_;
                }
            }
        }

        private void SetChannelStateChangedEvent(ref IContextChannel channel)
        {
            lock (lock_)
            {
                if (channel != null)
                {
                    EventHandler onStateChanged = new EventHandler(this.OnStateChangedEvent);
                    channel.Faulted += onStateChanged;
                    channel.Opened += onStateChanged;
                    channel.Opening += onStateChanged;
                    channel.Closing += onStateChanged;
                    channel.Closed += onStateChanged;
                }
            }
        }
        /// <summary>
        /// Called for every state change of the channel; only Faulted, Opened and Closed lead to
        /// action, the others are ignored.
        /// </summary>
        private void OnStateChangedEvent(object sender, EventArgs e)
        {
            lock (lock_)
            {
                // Events from a channel already released by Close arrive after the field was
                // cleared and are dropped here.
                if (channel_ == null)
                {
                    return;
                }

                switch (channel_.State)
                {
                    case CommunicationState.Faulted:
                        {
                            // Close takes the same lock again, which is allowed because the
                            // monitor is reentrant on the same thread.
                            Close();
                        }
                        break;
                    case CommunicationState.Opened:
                        {
                            // The handler is copied to a local so a concurrent unsubscribe cannot
                            // make it null between the check and the call.
                            EventHandler opened = this.Opened;
                            if (opened != null)
                            {
                                // Subscribers run while the lock is held, so a handler that blocks
                                // also blocks Close and channel creation.
                                opened(this, EventArgs.Empty);
                            }
                        }
                        break;
                    case CommunicationState.Closed:
                        {
                            EventHandler closed = this.Closed;
                            if (closed != null)
                            {
                                closed(this, EventArgs.Empty);
                            }
                        }
                        break;
                }
            }
        }
    }
}
