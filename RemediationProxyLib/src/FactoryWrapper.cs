using RemediationServiceContractLib;
using System;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.Principal;

namespace RemediationProxyLib
{
    /// <summary>
    /// FactoryWrapper may create communication channels with the Service.
    /// </summary>
    public class FactoryWrapper
    {
        /// <summary>
        /// Adds the ClientRequest header to every outgoing message of the endpoint; the other
        /// IEndpointBehavior members have nothing to do on the client side.
        /// </summary>
        public class AddMessageHeadersBehavior : IEndpointBehavior
        {
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(new AddMessageHeadersInspector());
            }
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
            }
            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }

        public class AddMessageHeadersInspector : IClientMessageInspector
        {
            public object BeforeSendRequest(
                ref Message request, IClientChannel channel)
            {
                // Header name, namespace and value must match what the service expects; changing
                // any of them changes what the service sees.
                request.Headers.Add(MessageHeader.CreateHeader(
                    "ClientRequest",
                    "Remediation",
                    "Please"));
                // No correlation state is needed because AfterReceiveReply does nothing.
                return null;
            }

            public void AfterReceiveReply(ref Message reply,
                object correlationState)
            {
            }
        }

        private DuplexChannelFactory<IRemediationService> factory_;
        private IRemediationClientCallback callback_;
        private Object lock_ = new Object();

        /// <summary>
        /// Constructor gets a IRemediationClientCallback implementation. This implementation will handle requests coming from the service.
        /// </summary>
        /// <param name="callback">
        /// An instance of IRemediationClientCallback interface implementation. This implementation will handle requests coming from the Service.
        /// </param>
        public FactoryWrapper(IRemediationClientCallback callback)
        {
            callback_ = callback;
        }

        /// <summary>
        /// Built on first use under the lock, so all channels share one factory and one callback
        /// instance context.
        /// </summary>
        private DuplexChannelFactory<IRemediationService> Factory
        {
            get
            {
                lock (lock_)
                {
                    if (factory_ == null)
                    {
                        // All service notifications for channels from this factory are dispatched
                        // to this single callback object.
                        InstanceContext instanceCtx = new InstanceContext(callback_);
                        // The binding has no receive timeout, so an idle duplex channel does
                        // not time out while it waits for notifications, and takes messages of
                        // any size, so large replies are not rejected.
                        Binding binding = RemediationServiceContract.CreateBinding();
                        EndpointAddress address = new EndpointAddress(RemediationServiceContract.RemediationServiceUri);
                        factory_ = new DuplexChannelFactory<IRemediationService>(instanceCtx, binding, address);
                        // Lets the service impersonate the calling Windows identity when it
                        // handles a request.
                        factory_.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                        factory_.Endpoint.Behaviors.Add(new AddMessageHeadersBehavior());
                        // Opened at once: two threads that create channels on an unopened
                        // factory at the same time make it throw.
                        factory_.Open();
                    }

                    return factory_;
                }
            }
        }

        public IRemediationService CreateChannel()
        {
            return Factory.CreateChannel();
        }
        public void Close()
        {
            lock (lock_)
            {
                if (factory_ != null)
                {

                    try
                    {
                        // Close can throw if the factory is faulted; Abort still tears it down.
                        factory_.Close();
                    }
                    catch
                    {
                        factory_.Abort();
                    }
                    // Cleared so a later CreateChannel builds a new factory instead of using a
                    // closed one.
                    factory_ = null;
                }
            }
        }
    }
}
