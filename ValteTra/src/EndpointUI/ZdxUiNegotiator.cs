namespace ValteTra.EndpointUI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using ValteTra.Core;
    using ValteTra.Helper.Log;
    using Microsoft.Win32;
    using ZDxNet;

    /// <summary>
    /// This class is responsible for communication between Endpoint Driven UIs and the Tray UI process.
    /// It is used on the UI side.
    /// 
    /// Usage:
    /// In order to use this class, you have to follow these steps:
    /// 1.  Call InitializeNegotiation from the main thread to create a connection between Tray UI process
    ///     to the process that you are writting
    ///     If you are only interested in sending messages to Tray UI process, withListener could be set to false. 
    ///     Otherwise withListener should be set to true.
    /// 2.  In case you have set "withListener" in the InitializeNegotiation to true, then call the 
    ///     SubscribeToTray(Messages/Queries) function for all the functions that you are interested 
    ///     and still don't subscribed to listen for their notification.
    ///     Every subscription should be done only once, and the first subscription should always be performed 
    ///     after the InitializeNegotiation.
    /// </summary>
    public class ZdxUiNegotiator
    {
        /* Properties section */
        private static readonly ILog m_Log = CallbackLogManager.Instance;
        protected Type _source = typeof (ZdxUiNegotiator);

        /* Handlers for each subscribed message type */
        private readonly Dictionary<string, TrayQuery> queryCallbacks = new Dictionary<string, TrayQuery>();
        private readonly Dictionary<string, TrayMessage> callCallbacks = new Dictionary<string, TrayMessage>();
        /// <summary>
        /// Messages and queries share this map, so subscribing both under one name keeps only the
        /// last type.
        /// </summary>
        private readonly Dictionary<string, Type> callbackMessageTypes = new Dictionary<string, Type>();

        /* Private properties for managing the connections */
        private readonly string remoteSink = "Tray";
        private string localSink;
        private IntPtr connectionPtr;
        private IntPtr servicePtr;
        private Boolean isInitialized;
        /// <summary>
        /// Auto-reset: each Set wakes RequestHandler once. DestroyConnections also sets it so the
        /// handler can exit.
        /// </summary>
        private AutoResetEvent listenerEvent = new AutoResetEvent(false);
        /// <summary>
        /// Overwritten by InitializeNegotiation; DestroyConnections reads it to decide whether to
        /// stop the threads.
        /// </summary>
        private Boolean isListenerUsed = true;
        private Thread listenerThread;
        private Thread requestHandlerThread;
        private ZDxListener zdxListener;

        /* zdxNetPath retrieved from registry */
        private static string zdxNetPath; 

        /* Constructors section */
        static ZdxUiNegotiator()
        {
            // To access the dll (ZdxNet.dll) we should recieve the complete path in order to be able to do it not only from the Endpoint folder.
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WeldeVel\Endpoint Security\UIFramework\3.0", false) ??
                      Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\WeldeVel\Endpoint Security\UIFramework\3.0", false);

            // Throwing in the static constructor makes every later use of this type fail with
            // TypeInitializationException.
            if (key == null)
            {
                throw new FileNotFoundException("The path to ZDxNet.dll cannot be located: no registry key");
            }

            // The value is joined without a separator, so InstalledDirectory must end with one.
            zdxNetPath = (string)key.GetValue("InstalledDirectory") + "ZDxNet.dll";
            if (!File.Exists(zdxNetPath))
            {
                throw new FileNotFoundException("The path to ZDxNet.dll cannot be located: no file");
            }

            // Hooked only after the file is known to exist, so the resolver never points at a
            // missing file.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /* Requests section */

        /// <summary>
        /// Closes the connections built with the Tray UI process.
        /// This function should be called once and after all the listeners are being stopped.
        /// </summary>
        public void DestroyConnections()
        {
            // Exceptions are swallowed. A throw part way through skips the remaining steps,
            // including the exit.
            try
            {
                if (isInitialized)
                {
                    // Cleared first so Perform calls report NotInitialized and RequestHandler
                    // returns once it is woken below.
                    isInitialized = false;
                    if (servicePtr != IntPtr.Zero)
                    {
                        // The service is closed before the connection it was opened on.
                        ZDxAPI.ZDxCloseService(servicePtr);
                    }
                    if (connectionPtr != IntPtr.Zero)
                    {
                        ZDxAPI.ZDxCloseConnection(connectionPtr);
                    }
                    if (isListenerUsed)
                    {
                        zdxListener.StopListening();
                        listenerThread.Join();
                        // Set only after the listener thread has ended. RequestHandler then wakes,
                        // sees isInitialized false and returns instead of waiting forever.
                        listenerEvent.Set();
                        requestHandlerThread.Join();
                    }

                    // Ends the whole process with code 0; code after this call in the caller never
                    // runs.
                    Environment.Exit(0);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Subscribes to one time notification from the Tray UI process.
        /// It also supplies with the callback function, that will be called when such event occurs.
        /// </summary>
        /// <typeparam name="T">Expected type of the message</typeparam>
        /// <param name="msgName">Name of the subscribed message</param>
        /// <param name="callback">Function to trigger when event is received</param>
        public void SubscribeToTrayMessages<T>(string msgName, TrayMessage callback)
        {
            // Re-subscribing a name replaces its callback and type. T needs a parameterless
            // constructor, since RequestHandler creates it with Activator.CreateInstance.
            callCallbacks[msgName] = callback;
            callbackMessageTypes[msgName] = typeof(T);
        }

        /// <summary>
        /// Subscribes to a query, occommpanied with a function that will process the query.
        /// </summary>
        /// <typeparam name="T">Expected type of the query</typeparam>
        /// <param name="msgName">Name of the query</param>
        /// <param name="callback">Function to process and return the query from</param>
        public void SubscribeToTrayQueries<T>(string msgName, TrayQuery callback)
        {
            // Replaces any earlier callback for the name. The callback's return value is sent back
            // as the reply, and null means no reply.
            queryCallbacks[msgName] = callback;
            callbackMessageTypes[msgName] = typeof(T);
        }

        /// <summary>
        /// This function should be called first. It creates a connection with the remote sink: TrayUI.
        /// Also, it creates a thread that listens to events from Tray UI process.
        /// </summary>
        /// <param name="localSinkId">Name of the local id, that is going to be used from the GUI process.</param>
        /// <param name="withListener">Should GUI listen to messages from tray.</param>
        /// <returns>Negotiation result</returns>
        public NegotiationResult InitializeNegotiation(string localSinkId, Boolean withListener = true)
        {
			// The name of the local process
            localSink = localSinkId;
            isListenerUsed = withListener;
			// Only BadImageFormatException is mapped to a result; other exceptions reach the
			// caller.
			try
			{
				// Inits ZDX handle
				if (!ZDxAPI.ZDxInit())
				{
					return NegotiationResult.ZdxInitFailed;
				}

				// The connection goes to the Tray sink. The service below is opened under the
				// local sink name on that connection.
				connectionPtr = ZDxAPI.ZDxOpenConnection(remoteSink);
				if (connectionPtr == IntPtr.Zero)
				{
					return NegotiationResult.NoRemoteSinkConnection;
				}

				servicePtr = ZDxAPI.ZDxOpenService(connectionPtr, localSink);
				if (servicePtr == IntPtr.Zero)
				{
					return NegotiationResult.NoServiceConnection;
				}

				// Send-only mode creates no threads, and DestroyConnections then skips the
				// listener shutdown.
				if (!isListenerUsed)
				{
					isInitialized = true;
					return NegotiationResult.Ok;
				}

				// Creates the listener
				zdxListener = new ZDxListener();
				// Listens on the local sink for traffic from the Tray sink only, with the shared
				// listenerEvent.
				listenerThread = new Thread(() => zdxListener.Listen(localSink,
																	 new List<string> {localSink},
																	 new List<string> {remoteSink},
																	 listenerEvent));
				requestHandlerThread = new Thread(RequestHandler);
				// Both threads are background threads, so they never keep the process alive.
				requestHandlerThread.IsBackground = true;
				requestHandlerThread.Start();
				listenerThread.IsBackground = true;
				listenerThread.Start();

				isInitialized = true;

				return NegotiationResult.Ok;
			}
			catch (BadImageFormatException)
			{
				// This exception will be thrown if ZDXNet.dll or dependant dll wasn't Authenticode-ally signed.
				return NegotiationResult.ImageNotSigned;
			}
        }

        /// <summary>
        /// Used when want to print something on one of Tray UI channels.
        /// </summary>
        /// <param name="state">Object that should be parsed to ZDX structure</param>
        /// <returns>Result of the operation</returns>
        public OperationResult PerformZdxAdvise(object state)
        {
            // These checks run before anything is packed, so no native item is allocated on these
            // paths.
            if (!isInitialized)
            {
                return OperationResult.NotInitialized;
            }

            if (state == null)
            {
                return OperationResult.NullRequest;
            }

            IntPtr packedRequest = IntPtr.Zero;

            try
            {
                // The packed item is released in finally on every path after this, including
                // rejection.
                packedRequest = ZDxAPI.NetObjectToZDxItem(state);
                if (packedRequest == IntPtr.Zero)
                {
                    return OperationResult.ZdxItemBuildFailure;
                }

                if (!ZDxAPI.ZDxAdvise(servicePtr, 0, packedRequest))
                {
                    return OperationResult.ZdxReject;
                }

                return OperationResult.Ok;
            }
            finally
            {
                if (packedRequest != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(packedRequest);
                }
            }
        }

        /// <summary>
        /// Past the checks, cookie is released in finally on every path, so callers must not
        /// release it again.
        /// </summary>
        private OperationResult PerformZdxReply(string operation, object result, IntPtr cookie, bool blocking = false)
        {
            if (!isInitialized)
            {
                return OperationResult.NotInitialized;
            }

            if ((result == null) || (cookie == IntPtr.Zero))
            {
                return OperationResult.NullRequest;
            }

            IntPtr packedRequest = IntPtr.Zero;
            IntPtr packedOperation = IntPtr.Zero;
            try
            {
                packedRequest = ZDxAPI.NetObjectToZDxItem(result);
                if (packedRequest == IntPtr.Zero)
                {
                    return OperationResult.ZdxItemBuildFailure;
                }

                // The operation name is packed as a separate item and released alongside the
                // payload.
                packedOperation = ZDxAPI.NetObjectToZDxItem(operation);
                if (packedOperation == IntPtr.Zero)
                {
                    return OperationResult.ZdxItemBuildFailure;
                }

                if (!ZDxAPI.ZDxReply(servicePtr, blocking, packedOperation, cookie, packedRequest))
                {
                    return OperationResult.ZdxReject;
                }

                return OperationResult.Ok;
            }
            finally
            {
                if (packedRequest != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(packedRequest);
                }
                if (packedOperation != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(packedOperation);
                }
                if (cookie != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(cookie);
                }
            }
        }

        /// <summary>
        /// Calls to a remote function on the TrayUI process with operation and first parameter.
        /// This is a general purpose call function. The special purpose functions are the advise and the reply.
        /// </summary>
        /// <param name="operation">Name of the function, that should be called in the TrayUI process.</param>
        /// <param name="state">List of parameters, usually the first parameter is of interest.</param>
        /// <param name="blocking">Should call be performed in a synch/asynch manner?</param>
        /// <returns></returns>
        public OperationResult PerformZdxCall(string operation, object state, bool blocking)
        {
            // Same ownership rule as PerformZdxAdvise: both packed items are released in finally
            // whatever the outcome.
            if (!isInitialized)
            {
                return OperationResult.NotInitialized;
            }

            if (state == null)
            {
                return OperationResult.NullRequest;
            }

            IntPtr packedRequest = IntPtr.Zero;
            IntPtr packedOperation = IntPtr.Zero;
            try
            {
                packedRequest = ZDxAPI.NetObjectToZDxItem(state);
                if (packedRequest == IntPtr.Zero)
                {
                    return OperationResult.ZdxItemBuildFailure;
                }

                packedOperation = ZDxAPI.NetObjectToZDxItem(operation);
                if (packedOperation == IntPtr.Zero)
                {
                    return OperationResult.ZdxItemBuildFailure;
                }

                if (!ZDxAPI.ZDxCall(servicePtr, blocking, packedOperation, packedRequest))
                {
                    return OperationResult.ZdxReject;
                }

                return OperationResult.Ok;
            }
            finally
            {
                if (packedRequest != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(packedRequest);
                }
                if (packedOperation != IntPtr.Zero)
                {
                    ZDxAPI.ZDxReleaseItem(packedOperation);
                }
            }
        }

        /// <summary>
        /// Function that is used for loading zdxNetPath after the it has been retrieved from registry.
        /// zdxNetPath value was retrieved in static constructor.
        /// This function is called after AppDomain.CurrentDomain.AssemblyResolve invokation.
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="args">Unused</param>
        /// <returns>Loaded zdxNetPath assembly</returns>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only ZDxNet is redirected. Returning null leaves every other assembly to the normal
            // resolve failure.
            AssemblyName assemblyName = new AssemblyName(args.Name);
            if (assemblyName.Name == "ZDxNet")
            {
                // Loads the file that the static constructor found, using the assembly name stored
                // in that file.
                return Assembly.Load(AssemblyName.GetAssemblyName(zdxNetPath));
            }

            return null;
        }

        /// <summary>
        /// RequestHandler
        /// </summary>
        private void RequestHandler()
        {
            // Each wake-up dequeues at most one request and, having found one, sets the event
            // again, since signals coalesce; an empty queue just waits for the next signal.
            while (listenerEvent.WaitOne())
            {
                // The exit path used by DestroyConnections, which clears isInitialized before
                // setting the event.
                if (!isInitialized || !isListenerUsed)
                {
                    return;
                } 

                var request = zdxListener.Requests.TryDequeueRequest();
                if (request != null)
                {
                    listenerEvent.Set();
                    var type = ZDxAPI.ZDxItemType.Any;
                    try
                    {
                        ZDxAPI.ZDxGetType(request.PortData, ref type);
                        
                        // Only map payloads carry a "proc" entry; anything else is dropped without
                        // logging.
                        if (type != ZDxAPI.ZDxItemType.Map)
                        {
                            continue;
                        }

                        IntPtr requestFunction = IntPtr.Zero;
                        ZDxAPI.ZDxGetAssoc(request.PortData, "proc", ref requestFunction);

                        var zdxStr = ZDxAPI.ZdxSimpleObjectToNetSimpleObject(requestFunction);
                        // Released right after conversion, before funcToCall is used.
                        ZDxAPI.ZDxReleaseItem(requestFunction);
                        string funcToCall= (string) zdxStr; 

                        switch (request.PortRequestType)
                        {
                            // This is the case when we've got a call from Tray UI process, so 
                            // we want to call our function and transmit a parameter
                            case ZDxAPI.ZDxRequestCode.Call:
                            {
                                IntPtr argItem = IntPtr.Zero;
                                ZDxAPI.ZDxGetAssoc(request.PortData, "arg", ref argItem);
                                ZDxAPI.ZDxGetType(argItem, ref type);

                                if (type != ZDxAPI.ZDxItemType.Map)
                                {
                                    ZDxAPI.ZDxReleaseItem(argItem);
                                    continue;
                                }

                                // Calls for names with no subscription are ignored.
                                if (callCallbacks.ContainsKey(funcToCall))
                                {
                                    var currCallbackType = callbackMessageTypes[funcToCall];
                                    // An instance of the subscribed T is created and filled from
                                    // the "arg" map before the callback runs.
                                    object result = Activator.CreateInstance(currCallbackType);
                                    ZDxAPI.SetZdxMapToNetClass(argItem, result);

                                    callCallbacks[funcToCall].Invoke(result);
                                }
                                ZDxAPI.ZDxReleaseItem(argItem);
                            } break;
                            // This is the case when we've got a request from Tray UI process, so 
                            // there is a need to return the answer to this request
                            case ZDxAPI.ZDxRequestCode.Request:
                            {
                                if (queryCallbacks.ContainsKey(funcToCall))
                                {
                                    // The callback runs on this thread. Its result goes back with
                                    // the request's cookie, which PerformZdxReply releases.
                                    var result = queryCallbacks[funcToCall].Invoke();
                                    IntPtr cookie = IntPtr.Zero;
                                    ZDxAPI.ZDxGetAssoc(request.PortData, "cookie", ref cookie);
                                    if (PerformZdxReply(funcToCall, result, cookie) != OperationResult.Ok)
                                    {
                                        m_Log.ErrorFormat(_source, "Error in replying to query with funcname {0}", funcToCall);
                                    }
                                }
                            } break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged per request, so one bad request does not end the loop.
                        m_Log.Error(_source, "RequestHnadler error.", ex);
                    }
                }
            }
        }

        /* Declarations section */
        public enum NegotiationResult
        {
            Ok,
            ImageNotSigned,
            NoRemoteSinkConnection,
            NoServiceConnection,
            ZdxInitFailed
        }

        public enum OperationResult
        {
            Ok,
            NotInitialized,
            ZdxReject,
            NullRequest,
            ZdxItemBuildFailure
        }

        /// <summary>
        /// Invoked on the request handler thread, not on the thread that subscribed.
        /// </summary>
        public delegate void TrayMessage(object msg);

        /// <summary>
        /// Also runs on the request handler thread; a null result is logged as a failed reply.
        /// </summary>
        public delegate object TrayQuery();
    }
}
