/*
 * Wraps a native stub library that is loaded at runtime: its exports are bound to Cdecl delegates,
 * and its callbacks are turned into .NET events. InitializeDAF fixes the setup order.
 * ImportFunctions finds the library through a registry location value and binds every export. Then
 * the license payload type and any queued impersonated blades are sent, the native Initialize is
 * called, four callbacks are registered, and State becomes Initialized. Most later calls check
 * State before touching a delegate, and FinalizeDAF frees the library. License XML is reduced by
 * ParsePayload to one attribute value or a marker string, and GetCK caches the server result
 * statically and in the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using ValteTra.Helper;
using ValteTra.NativeCode;
using Microsoft.Win32;
using System.IO;
using ValteTra;
using System.Threading.Tasks;
using System.Text;
using System.Xml.Linq;

namespace EPNetDAF
{
	public class NetDAF : IDAF
	{
		/// <summary>
		/// Process-wide cache filled by GetCK; because it is static, every NetDAF instance sees the
		/// same value.
		/// </summary>
		internal static string _ck;

		/// <summary>
		/// Blade types queued by ImpersonateBlades and sent to the native side in list order during
		/// InitializeDAF, before Initialize; duplicates are kept and the list is never cleared.
		/// </summary>
		private List<eBladeType> _impersonatedBlades = new List<eBladeType>();
		/// <summary>
		/// Key under the 32-bit software hive (RegistryHelper.OpenKey_Software_x86) where GetCK
		/// reads and writes the "CK" value.
		/// </summary>
		private const string InstallDirRegistryPath = "WeldeVel\\Endpoint Security\\TPCommon";

		#region Native Members

		/// <summary>
		/// Relative path that ImportFunctions joins to the registry "Location" value; for example,
		/// a location of C:\Agent gives C:\Agent\bin\DafStub.dll.
		/// </summary>
		private static readonly string DAF_STUB_LOCATION = "bin\\DafStub.dll";
		/// <summary>
		/// Module handle from LoadLibrary, zero until ImportFunctions loads it; every bound
		/// delegate points into this module, so none may be called after FinalizeDAF frees it.
		/// </summary>
		private IntPtr _dafStubLibrary;

		private static readonly ValteTra.Core.ILog m_Log = ValteTra.Helper.Log.CallbackLogManager.Instance;

		protected Type _source = typeof(NetDAF);

		/// <summary>
		/// Returned by ParsePayload in place of a real value when the license XML has no bladeMask
		/// with the matching value attribute.
		/// </summary>
		public string _noTeLicenseCK = "__NO_TE_LICENSE__";
		/// <summary>
		/// Returned by ParsePayload when parsing the XML or reading a needed attribute throws.
		/// </summary>
		public string _badPayloadXML = "__BAD_XML__";

		private SetOperationStatusDelegate _setOperationStatusDelegate;
		private BladeImpersonationDelegate _bladeImpersonationDelegate;
		private InitializeDelegate _initializeDelegate;
		private FinalizeDelegate _finalizeDelegate;
		private GetPolicyDelegate _getPolicyDelegate;
		private GetActivationStatusDelegate _getActivationStatusDelegate;
		private GetLicensesInfoDelegate _getLicensesInfoDelegate;
		private GetLicensesInfoFromEpsServerDelegate _getLicensesInfoFromEpsServerDelegate;
		private SetSupportedPayloadResponseTypesDelegate _setSupportedPayloadResponseTypesDelegate;
		private CollectLogDelegate _collectLogDelegate;
		private SendBladePayloadDelegate _sendBladePayloadDelegate;
		private RegisterPolicyArrivalNotificationCallbackDelegate _registerPolicyArrivalNotificationCallbackDelegate;
		private RegisterActivationStatusChangedNotificationCallbackDelegate _registerActivationStatusChangedNotificationCallbackDelegate;
		private RegisterOnPayloadResponseNotificationCallbackDelegate _registerOnPayloadResponseNotificationCallbackDelegate;
		private ReportIncidentDelegate _reportIncidentDelegate;
		private RegisterNewOperationArrivalNotificationCallbackDelegate _registerNewOperationArrivalNotificationCallback;
		private DownloadFileDelegate _downloadFileDelegate;
		private CollectProviderInfoDelegate _collectProviderInfoDelegate;
		/// <summary>
		/// The only payload type registered with the native side and the only one ParsePayload
		/// interprets; any other type parses to an empty string.
		/// </summary>
		private const string _payloadTypeLicense = "UsmLicenseInfoSsm";

		/// <summary>
		/// Set by InitializeDAF; GetPolicy falls back to its first element, so it must be non-null
		/// and non-empty whenever GetPolicy meets an unsupported activation code.
		/// </summary>
		private HashSet<ePAC> _supportedActivationStatuses;
		public event EventHandler<NewOperationArrivedArgs> NewOperationArrived;
		public event EventHandler<PolicyReceivedEventArgs> PolicyReceived;
		public event EventHandler<ActivationStatusNotificationEventArgs> ActivationStatusChanged;
		public event EventHandler<PayloadArrivedEventArgs> PayloadArrived;
		public event EventHandler<XMLEventArgs> CommandReceived;

		/// <summary>
		/// These handler delegates live in fields because the native side keeps only the function
		/// pointers made from them; a delegate with no managed reference could be garbage collected
		/// while native code still calls it.
		/// </summary>
		private PolicyArrivalDelegate PolicyPointer;
		private ActivationStatusChangedNotificationCallbackDelegate ActivationPointer;
		private PayloadResponseCallbackDelegate PayloadPointer;
		private NewOperationCallbackDelegate NewOperationPointer;

		#endregion

		public DAFState State { get; private set; }
		public eBladeType WorkingBlade { get; set; }

		/// <summary>
		/// Only binds the callback handlers; no native code is loaded or called until
		/// InitializeDAF.
		/// </summary>
		public NetDAF()
		{
			State = DAFState.UnInitialized;
			PolicyPointer = PolicyArrivalHandler;
			ActivationPointer = ActivationStatusChangedNotificationHandler;
			PayloadPointer = LicenseArrivedChangedNotificationHandler;
			NewOperationPointer = NewOperationArrivedNotificationHandler;

		}

		#region Native methods

		/// <summary>
		/// Calls straight through without a State check; before ImportFunctions has run the
		/// delegate is null and the call throws.
		/// </summary>
		public int SetOperationStatus(OperationStatusInfo opStatus)
		{
			return _setOperationStatusDelegate(opStatus);
		}

		/// <summary>
		/// Packs both maps and the message list into a ProviderInfo through MarshalHelper; the
		/// counts it returns go into the struct. The native call is made inside the using block,
		/// before the helper is disposed. Returns true only for the adaptor success code, and has
		/// no State check.
		/// </summary>
		public bool CollectProviderInfo(string ProviderName, Dictionary<string, string> Properties, Dictionary<string, string> XMLChunks, List<string> NotificationMsgs)
		{
			var providerInfo = new ProviderInfo();
			using (var helper = new MarshalHelper())
			{
				providerInfo.numOfProperties = helper.MarshalStringMap(Properties, ref providerInfo.propertiesNames, ref providerInfo.propertiesValues);
				providerInfo.numOfXmlChunks = helper.MarshalStringMap(XMLChunks, ref providerInfo.xmlChunkNames, ref providerInfo.xmlChunkData);
				providerInfo.numOfNotifications = helper.MarshalStringList(NotificationMsgs, ref providerInfo.notificationMsgs);
				providerInfo.providerName = ProviderName;
				var err = (eDafStubRetCode)_collectProviderInfoDelegate(providerInfo);
				if (err == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
					return true;
				else
				{
					m_Log.ErrorFormat(_source, "SendBladePayload failed return code: {0} description: {1}", err, err.GetEnumDescription());
					return false;
				}
			}
		}

		/// <summary>
		/// Only has an effect if called before a successful InitializeDAF, because the queue is
		/// read only there; a null list is ignored.
		/// </summary>
		public void ImpersonateBlades(List<eBladeType> impersonatedBlades)
		{
			if (impersonatedBlades == null)
				return;
			_impersonatedBlades.AddRange(impersonatedBlades);
		}

		/// <summary>
		/// Returns true at once when already Initialized and ignores the new arguments. After
		/// FinalizeDAF, State is Finalized, so this runs the whole sequence again, including
		/// loading the library.
		/// </summary>
		public bool InitializeDAF(eBladeType bladeType, HashSet<ePAC> supportedActivationStatuses)
		{
			if (State == DAFState.Initialized)
				return true;
			_supportedActivationStatuses = supportedActivationStatuses;
			if (ImportFunctions())
			{
				// Must come before the native Initialize: SetSupportedPayloadResponseTypes refuses
				// to send once State is Initialized.
				SetSupportedPayloadResponseTypes();
				foreach (var b in _impersonatedBlades)
				{
					_bladeImpersonationDelegate((int)b);
				}
				var returnCode = eDafStubRetCode.e_DafStub_ERROR_NOT_SET;
				// The raw int is mapped onto eDafStubRetCode; if TryParse rejects it, the method
				// falls through to return false with no log and State unchanged.
				var retCode = _initializeDelegate((int)bladeType);
				if (EnumHelper.TryParse(retCode, out returnCode))
				{
					if (returnCode == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
					{
						WorkingBlade = bladeType;
						// Callbacks are registered only after a successful Initialize, and their
						// return codes are not checked.
						_registerPolicyArrivalNotificationCallbackDelegate(PolicyPointer);
						_registerActivationStatusChangedNotificationCallbackDelegate(ActivationPointer);
						_registerOnPayloadResponseNotificationCallbackDelegate(PayloadPointer);
						_registerNewOperationArrivalNotificationCallback(NewOperationPointer);
						State = DAFState.Initialized;
						m_Log.DebugFormat(_source, "DafStub is initialized successfully, Blade:{0}", WorkingBlade.GetEnumDescription());
						return true;
					}
					State = DAFState.UnInitialized;
					m_Log.ErrorFormat(_source, "DafStub failed to initialize. Error: {0}", returnCode.GetEnumDescription());
				}
			}
			return false;
		}

		/// <summary>
		/// Acts only when Initialized. State becomes Finalized whatever the native Finalize
		/// returns, and the module is then freed, so every bound delegate becomes unusable.
		/// </summary>
		public void FinalizeDAF()
		{
			if (State == DAFState.Initialized)
			{
				m_Log.Debug(_source, "Calling DafStub.FinalizeDAF()");
				var result = _finalizeDelegate();
				m_Log.DebugFormat(_source, "Finalize return code {0}", ((eDafStubRetCode)result).GetEnumDescription());
				State = DAFState.Finalized;
				Kernel32.FreeLibrary(_dafStubLibrary);
			}
			else
			{
				m_Log.Error(_source, "DAF is not initialized");
			}
		}

		/// <summary>
		/// Returns an empty string when not initialized or when acCode is ePAC_Invalid. Otherwise
		/// the native call fills result. A failing code is only logged, so whatever the native side
		/// left in the string is still returned.
		/// </summary>
		public string GetPolicy(ePolicyType policyType, ePAC acCode)
		{
			var result = string.Empty;

			if (State == DAFState.Initialized)
			{
				m_Log.Debug(_source, "DAF initialized trying to get policy");
				m_Log.DebugFormat(_source, "DAF activation code:{0}", acCode);
				if (acCode == ePAC.ePAC_Invalid)
				{
					return string.Empty;
				}
				int retCode;
				// For an unsupported code, the policy is requested under whichever element the set
				// enumerates first; for example, with a set {A, B} and code C, the request goes
				// out for A or B, not C.
				if (_supportedActivationStatuses.Contains(acCode))
				{
					retCode = _getPolicyDelegate((int)policyType, (int)acCode, ref result);
				}
				else
				{
					retCode = _getPolicyDelegate((int)policyType, (int)_supportedActivationStatuses.First(), ref result);
				}
				if (retCode == (int)eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
				{
					m_Log.DebugFormat(_source, "Policy: {0} received successfully", policyType.GetEnumDescription());
				}
				else
				{
					m_Log.DebugFormat(_source, "Policy: {0} failure: {1}", policyType.GetEnumDescription(), ((eDafStubRetCode)retCode).GetEnumDescription());
				}

			}
			else
			{
				m_Log.Error(_source, "DAF is not initialized. Get policy canceled");
			}

			return result;
		}

		public bool ReportIncident(string IncidentID, ForensicsIncidentType IncidentType, string MaliciousPath,
	string Action, string ProtectionName, long TimeStamp, int HitCount, string IncidentXml)
		{
			// Refused unless initialized: after FinalizeDAF the library is freed. SendDataToLogServer
			// and SendBladePayload check the same way.
			if (State != DAFState.Initialized)
				return false;
			try
			{
				// The native int is cast to the enum, and any exception from the call is turned
				// into false.
				var res = (eDafStubRetCode)_reportIncidentDelegate(IncidentID, (int)IncidentType, MaliciousPath, Action,
	ProtectionName, TimeStamp, HitCount, IncidentXml);
				if (res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
					return true;
				else
				{
					m_Log.ErrorFormat(_source, "ReportIncident failed return code: {0}", res);
					return false;
				}
			}
			catch (Exception ex)
			{
				m_Log.Error(_source, "ReportIncident failed ", ex);
				return false;
			}

		}

		/// <summary>
		/// DownloadPath stays null unless the native call runs. A native result is returned
		/// unchanged. Not being initialized, or an exception, gives FAILED_DOWNLOAD_FILE.
		/// </summary>
		public eDafStubRetCode DownloadFile(string Url, out string DownloadPath)
		{
			DownloadPath = null;
			if (State == DAFState.Initialized)
			{
				try
				{
					return (eDafStubRetCode)_downloadFileDelegate(Url, ref DownloadPath);
				}
				catch (Exception e)
				{
					m_Log.Error(_source, "Download file failed {0} ", e);
				}
			}
			return eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_FAILED_DOWNLOAD_FILE;
		}



		/// <summary>
		/// Builds the record with CPLogBuilder, header first and then body, logs it, and hands it
		/// to the native CollectLog as a zero-terminated UTF-8 buffer.
		/// </summary>
		public bool SendDataToLogServer(int eventId, string eventTypeString, LogConvertorSeverity severity,
										string productName, string productDescription, IEnumerable<string> userSpecificData)
		{
			if (State != DAFState.Initialized)
				return false;
			IntPtr ptr = IntPtr.Zero;
			try
			{
				var sb = new StringBuilder();
				// Add Header
				CPLogBuilder.AddHeader(sb, eventId.ToString(), eventTypeString, severity, productName, productDescription);
				// Add Body
				CPLogBuilder.AddBody(sb, userSpecificData);

				var logRecord = sb.ToSafeString();

				m_Log.InfoFormat(_source, "collect log data: {0}", logRecord);
				Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(logRecord);

				// One extra byte holds the terminating zero; the size passed to native code
				// excludes it, so "abc" allocates 4 bytes and passes 3.
				ptr = Marshal.AllocHGlobal(bytes.Length + 1);
				Marshal.Copy(bytes, 0, ptr, bytes.Length);
				Marshal.WriteByte(ptr, bytes.Length, 0);

				var res = (eDafStubRetCode)_collectLogDelegate(ptr, Convert.ToUInt64(bytes.Length));
				if (res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
				{
					m_Log.DebugFormat(_source, "collect log success {0}", res);
				}
				else
				{
					m_Log.ErrorFormat(_source, "Collect Log failed return code: {0}", res);
				}
				return res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS;
			}
			catch (Exception ex)
			{
				m_Log.Error(_source, "Collect Log failed ", ex);
				return false;
			}
			finally
			{
				// Runs on every path once the buffer exists, including native failure and
				// exceptions, so the unmanaged buffer is always released.
				if (ptr != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(ptr);
					ptr = IntPtr.Zero;
				}
			}
		}
		/// <summary>
		/// The enum is sent as its string attribute. The native response string is received but
		/// discarded, so callers learn only success or failure.
		/// </summary>
		public bool SendBladePayload(PayloadType payloadType, string payloadData)
		{
			if (State != DAFState.Initialized)
				return false;
			try
			{
				var payloadResponse = string.Empty;
				m_Log.DebugFormat(_source, "sending payload data: {0} type {1}", payloadData, payloadType.GetEnumStringAttribute());
				var res = (eDafStubRetCode)_sendBladePayloadDelegate(payloadType.GetEnumStringAttribute(), payloadData, ref payloadResponse);
				if (res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
					return true;
				else
				{
					m_Log.ErrorFormat(_source, "SendBladePayload failed return code: {0} description: {1}", res, res.GetEnumDescription());
					return false;
				}
			}
			catch (Exception ex)
			{
				m_Log.Error(_source, "SendBladePayload failed ", ex);
				return false;
			}
		}
		/// <summary>
		/// Returns empty only when State is UnInitialized. On success, non-blank content is reduced
		/// by ParsePayload to a ckinfo value or a marker string, while blank content is returned as
		/// received. An exception yields an empty string.
		/// </summary>
		public string GetLicenses()
		{
			if (State == DAFState.UnInitialized)
				return string.Empty;

			var licensesContent = string.Empty;
			try
			{
				var res = (eDafStubRetCode)_getLicensesInfoDelegate(ref licensesContent);
				if (res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
				{
					if (licensesContent.IsNullOrWhiteSpace())
					{
						m_Log.DebugFormat(_source, "GetLicenses: received empty string");
					}
					else
					{
						m_Log.DebugFormat(_source, "GetLicenses: received successfully");
						licensesContent = ParsePayload(_payloadTypeLicense, licensesContent);
					}
				}
				else
				{
					m_Log.ErrorFormat(_source, "GetLicenses failure: {0}", res.GetEnumDescription());
				}
			}
			catch (Exception ex)
			{
				licensesContent = string.Empty;
				m_Log.Error(_source, "GetLicense failed ", ex);
			}
			return licensesContent;
		}

		/// <summary>
		/// Works like GetLicenses, using the server-side export. It also passes the final string,
		/// whether a value, a marker or empty, to GetCK for its caching side effect; GetCK's return
		/// value is ignored.
		/// </summary>
		public string GetLicensesFromEpsServer()
		{
			if (State == DAFState.UnInitialized)
				return string.Empty;

			var licensesContent = string.Empty;
			try
			{
				var res = (eDafStubRetCode)_getLicensesInfoFromEpsServerDelegate(ref licensesContent);
				if (res == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
				{
					if (licensesContent.IsNullOrWhiteSpace())
					{
						m_Log.DebugFormat(_source, "GetLicenseFromEpsServer: received empty string");
					}
					else
					{
						m_Log.DebugFormat(_source, "GetLicenseFromEpsServer: received successfully");
						licensesContent = ParsePayload(_payloadTypeLicense, licensesContent);
					}
				}
				else
				{
					m_Log.ErrorFormat(_source, "GetLicenseFromEpsServer failure: {0}", res.GetEnumDescription());
				}
			}
			catch (Exception ex)
			{
				licensesContent = string.Empty;
				m_Log.Error(_source, "GetLicenseFromEpsServer failed ", ex);
			}
			GetCK(licensesContent);
			return licensesContent;
		}

		/// <summary>
		/// Once the cache holds a non-empty value it is returned at once, and later arguments are
		/// ignored for the rest of the process. Otherwise the registry "CK" is read. A non-empty
		/// argument that differs from it is cached and written back; otherwise the registry value,
		/// or empty if absent, is cached. Example: empty cache, registry "X", argument "Y" gives
		/// cache and registry "Y". With argument null, the cache becomes "X".
		/// </summary>
		internal static string GetCK(string ck)
		{
			var ret = string.Empty;
			if (_ck != null && _ck != ret)
				return _ck;

			var ckFromRegistry = (string)RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), InstallDirRegistryPath, "CK");
			if (!string.IsNullOrEmpty(ck) && ck != ckFromRegistry)
			{
				_ck = ck;
				RegistryHelper.SetValueByPath(RegistryHelper.OpenKey_Software_x86(), InstallDirRegistryPath, "CK", _ck);
			}
			else
				_ck = ckFromRegistry ?? ret;

			return _ck;

		}

		public void SendStatus(string StatusXML)
		{

		}

		/// <summary>
		/// Any export that is not found or cannot be marshalled makes LoadFunction throw; the catch
		/// below then turns that into false, so InitializeDAF stops before calling Initialize.
		/// </summary>
		internal bool ImportFunctions()
		{
			try
			{
				m_Log.Debug(_source, "Trying to load DafStab dll from registry");
				var devAgentLocation = string.Empty;
				devAgentLocation = (string)(RegistryHelper.GetValueByPath(RegistryHelper.OpenKey_Software_x86(), "WeldeVel\\Endpoint Security\\Device Agent", "Location"));
				if (devAgentLocation.IsNullOrWhiteSpace())
				{
					m_Log.Error(_source, "No Location directory inside Device Agent in the registry");
					return false;
				}
				var dafStubDllPath = Path.Combine(devAgentLocation, DAF_STUB_LOCATION);
				_dafStubLibrary = Kernel32.LoadLibrary(dafStubDllPath);
				if (_dafStubLibrary == IntPtr.Zero)
				{
					// The last Win32 error is read straight after LoadLibrary, before any other
					// call can overwrite it.
					var w32ex = new Win32Exception(Marshal.GetLastWin32Error());
					m_Log.Error(_source, "LoadLibrary failed", w32ex);
					return false;
				}
				m_Log.DebugFormat(_source, "Dll found :{0} pointer:{1}", dafStubDllPath, _dafStubLibrary);
				// Each export is looked up by its exact name in the module; the names here must
				// match the stub's exports, and each delegate type must match that export's
				// signature.
				_setOperationStatusDelegate = (SetOperationStatusDelegate)LoadFunction<SetOperationStatusDelegate>("SetOperationStatus");
				_bladeImpersonationDelegate = (BladeImpersonationDelegate)LoadFunction<BladeImpersonationDelegate>("AddBladeImpersonation");
				_initializeDelegate = (InitializeDelegate)LoadFunction<InitializeDelegate>("Initialize");
				_finalizeDelegate = (FinalizeDelegate)LoadFunction<FinalizeDelegate>("Finalize");
				_getPolicyDelegate = (GetPolicyDelegate)LoadFunction<GetPolicyDelegate>("GetPolicy");
				_getActivationStatusDelegate = (GetActivationStatusDelegate)LoadFunction<GetActivationStatusDelegate>("GetActivationStatus");
				_getLicensesInfoDelegate = (GetLicensesInfoDelegate)LoadFunction<GetLicensesInfoDelegate>("GetLicensesInfo");
				_getLicensesInfoFromEpsServerDelegate = (GetLicensesInfoFromEpsServerDelegate)LoadFunction<GetLicensesInfoFromEpsServerDelegate>("GetLicensesInfoFromEpsServer");
				_setSupportedPayloadResponseTypesDelegate = (SetSupportedPayloadResponseTypesDelegate)LoadFunction<SetSupportedPayloadResponseTypesDelegate>("SetSupportedPayloadResponseTypes");
				_collectLogDelegate = (CollectLogDelegate)LoadFunction<CollectLogDelegate>("CollectLog");
				_sendBladePayloadDelegate = (SendBladePayloadDelegate)LoadFunction<SendBladePayloadDelegate>("SendBladePayload");
				_registerPolicyArrivalNotificationCallbackDelegate = (RegisterPolicyArrivalNotificationCallbackDelegate)LoadFunction<RegisterPolicyArrivalNotificationCallbackDelegate>("RegisterNewPolicyArrivalNotificationCallback");
				_registerActivationStatusChangedNotificationCallbackDelegate = (RegisterActivationStatusChangedNotificationCallbackDelegate)LoadFunction<RegisterActivationStatusChangedNotificationCallbackDelegate>("RegisterActivationStatusChangedNotificationCallback");
				_registerOnPayloadResponseNotificationCallbackDelegate = (RegisterOnPayloadResponseNotificationCallbackDelegate)LoadFunction<RegisterOnPayloadResponseNotificationCallbackDelegate>("RegisterOnPayloadResponseNotificationCallback");
				_reportIncidentDelegate = (ReportIncidentDelegate)LoadFunction<ReportIncidentDelegate>("ReportIncident");
				_registerNewOperationArrivalNotificationCallback = (RegisterNewOperationArrivalNotificationCallbackDelegate)LoadFunction<RegisterNewOperationArrivalNotificationCallbackDelegate>("RegisterNewOperationArrivalNotificationCallback");
				_downloadFileDelegate = (DownloadFileDelegate)LoadFunction<DownloadFileDelegate>("DownloadFile");
				_collectProviderInfoDelegate = (CollectProviderInfoDelegate)LoadFunction<CollectProviderInfoDelegate>("CollectProviderInfo");
				return true;
			}
			catch (Exception e)
			{
				m_Log.Error(_source, "DafStub.dll couldn't be loaded", e);
				return false;
			}
		}

		/// <summary>
		/// Resolves the export with GetProcAddress and throws if it is missing. It then wraps the
		/// pointer in a delegate of type T, which callers cast back to T. A
		/// MarshalDirectiveException, raised when T's signature cannot be marshalled, is rethrown
		/// with the function name.
		/// </summary>
		internal Delegate LoadFunction<T>(string functionName)
		{
			var functionPointer = Kernel32.GetProcAddress(_dafStubLibrary, functionName);
			if (functionPointer == IntPtr.Zero)
				throw new Exception("Could not find function : " + functionName);
			try
			{
				var functionDelegate = Marshal.GetDelegateForFunctionPointer(functionPointer, typeof(T));
				m_Log.DebugFormat(_source, "Function found :{0} pointer:{1}", functionName, functionPointer);
				return functionDelegate;
			}
			catch (MarshalDirectiveException e)
			{
				throw new Exception("Could not marshel function : " + functionName + e.ToString());
			}
		}

		/// <summary>
		/// Every signature below uses Cdecl, which has to match the stub's exports; with the wrong
		/// convention, the stack is cleaned up wrongly after each call.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int SetOperationStatusDelegate(OperationStatusInfo opStatus);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void BladeImpersonationDelegate(Int32 bladeType);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int InitializeDelegate(int bladeType);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int FinalizeDelegate();

		/// <summary>
		/// A ref string marshalled as BStr lets the native side return a BSTR, which the marshaller
		/// converts to a managed string when the call returns.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int GetPolicyDelegate(int policyType, int policyPac,
			[MarshalAs(UnmanagedType.BStr)] ref string policyContent);

		/// <summary>
		/// The caller supplies the array and its capacity in pSize; see GetActivationCode for the
		/// values used.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int GetActivationStatusDelegate(int[] intArr, ref int pSize);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int GetLicensesInfoDelegate([MarshalAs(UnmanagedType.BStr)] ref string LicensesContent);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int GetLicensesInfoFromEpsServerDelegate([MarshalAs(UnmanagedType.BStr)] ref string LicensesContent);

		/// <summary>
		/// SizeParamIndex = 1 ties the marshalled array length to the second argument, which
		/// callers set to the array's Length.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int SetSupportedPayloadResponseTypesDelegate([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.BStr, SizeParamIndex = 1)] string[] payloadTypesArr, int numOfPayloadResponseTypes);

		/// <summary>
		/// Takes a raw unmanaged pointer and byte count, so the caller owns allocating and freeing
		/// the buffer (see SendDataToLogServer).
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int CollectLogDelegate(IntPtr data, UInt64 size);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int SendBladePayloadDelegate([MarshalAs(UnmanagedType.BStr)] string payloadType, [MarshalAs(UnmanagedType.BStr)] string payloadData, [MarshalAs(UnmanagedType.BStr)] ref string payloadResponse);

		/// <summary>
		/// Callback signatures such as this one are what the native side calls back into; the
		/// Register delegates below pass them as FunctionPtr.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void PolicyArrivalDelegate(Guid ID, int policyType, int policyPac);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int ReportIncidentDelegate([MarshalAs(UnmanagedType.BStr)] String IncidentID, int IncidentType, [MarshalAs(UnmanagedType.BStr)] String MaliciousPath,
	[MarshalAs(UnmanagedType.BStr)] String Action, [MarshalAs(UnmanagedType.BStr)] String ProtectionName, long TimeStamp,
	int HitCount, [MarshalAs(UnmanagedType.BStr)] String IncidentXml);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int RegisterPolicyArrivalNotificationCallbackDelegate(
			[MarshalAs(UnmanagedType.FunctionPtr)] PolicyArrivalDelegate d);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int RegisterActivationStatusChangedNotificationCallbackDelegate(
			[MarshalAs(UnmanagedType.FunctionPtr)] ActivationStatusChangedNotificationCallbackDelegate d);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int RegisterOnPayloadResponseNotificationCallbackDelegate(
			[MarshalAs(UnmanagedType.FunctionPtr)] PayloadResponseCallbackDelegate d);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int RegisterNewOperationArrivalNotificationCallbackDelegate(
			 [MarshalAs(UnmanagedType.FunctionPtr)] NewOperationCallbackDelegate d);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void ActivationStatusChangedNotificationCallbackDelegate(int[] intArr, int pSize);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void PayloadResponseCallbackDelegate([MarshalAs(UnmanagedType.BStr)] string payloadType, [MarshalAs(UnmanagedType.BStr)] string payloadResponse);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void NewOperationCallbackDelegate(Guid operationGUID, UInt32 operationType, [MarshalAs(UnmanagedType.BStr)] string operationContent);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int DownloadFileDelegate([MarshalAs(UnmanagedType.BStr)] string Url, [MarshalAs(UnmanagedType.BStr)] ref string DownloadPath);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int CollectProviderInfoDelegate(ProviderInfo info);

		/// <summary>
		/// Offers a three-slot buffer but uses only the first slot. Not being initialized, or any
		/// non-success code, gives ePAC_Invalid.
		/// </summary>
		public ePAC GetActivationCode()
		{
			var pSize = 3;
			var intArr = new int[3];
			var retCode = -2;
			if (State == DAFState.Initialized)
			{
				retCode = _getActivationStatusDelegate(intArr, ref pSize);
				if (retCode == (int)eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
					return (ePAC)intArr[0];
			}
			return ePAC.ePAC_Invalid;
		}

		/// <summary>
		/// Registers the single license payload type. It sends only while State is not Initialized,
		/// which InitializeDAF guarantees by calling it first. A failure is logged at debug level,
		/// and initialization goes on.
		/// </summary>
		private void SetSupportedPayloadResponseTypes()
		{
			var payloadTypesArr = new string[] { _payloadTypeLicense };
			if (State != DAFState.Initialized)
			{
				var retCode = (eDafStubRetCode) _setSupportedPayloadResponseTypesDelegate(payloadTypesArr, payloadTypesArr.Length);
				if (retCode == eDafStubRetCode.e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS)
				{
					m_Log.DebugFormat(_source, "SetSupportedPayloadResponseTypes success");
					return;
				}
				m_Log.DebugFormat(_source, "SetSupportedPayloadResponseTypes failure: {0}", retCode.GetEnumDescription());
				return;
			}
			m_Log.Error(_source, "GetActivationCode failure: DAF Communication is initialized, this function should becalled before initialization");
		}

		#endregion

		#region helpers

		/// <summary>
		/// For the license type, every bladeMask element at any depth is scanned for a value
		/// attribute equal to the string "131072". The first match's ckinfo attribute is the
		/// result. No match gives _noTeLicenseCK. If any bladeMask lacks a value attribute, or the
		/// match lacks ckinfo, reading .Value throws and _badPayloadXML is returned.
		/// </summary>
		private string ParsePayload(string payloadType, string payloadResponse)
		{
			var result = string.Empty;
			m_Log.DebugFormat(_source, "ParsePayload [{0}]", payloadType);
			try
			{
				if (payloadType == _payloadTypeLicense)
				{
					var xDoc = XDocument.Parse(payloadResponse);
					var bladeMaskes = xDoc.Descendants("bladeMask");
					var txGuardCks = bladeMaskes.Where(x => x.Attribute("value").Value == 131072.ToString());
					if (txGuardCks.Count() == 0)
						return _noTeLicenseCK;
					result = txGuardCks.First().Attribute("ckinfo").Value;
				}
			}
			catch (Exception ex)
			{
				m_Log.Error(_source, "ParsePayload failed", ex);
				result = _badPayloadXML;
			}
			return result;
		}

		/// <summary>
		/// Runs each event on a long-running task, so the native callback thread returns without
		/// waiting for subscribers; exceptions thrown by a handler stay in that task and are not
		/// seen here.
		/// </summary>
		private void CallHandlerInADifferentThread<T>(T args, EventHandler<T> handler) where T:EventArgs
		{
			if (handler != null)
			{
				Task.Factory.StartNew(() => handler(this, args), TaskCreationOptions.LongRunning);
			}
		}
		#endregion

		#region events
		/// <summary>
		/// Runs on the native callback thread and fetches the policy synchronously before raising
		/// the event. The request uses the current activation code from GetActivationCode; the
		/// notification's policyPac is only copied into the event args.
		/// </summary>
		internal void PolicyArrivalHandler(Guid ID, int policyType, int policyPac)
		{
			var ac = ePAC.ePAC_Invalid;
			m_Log.DebugFormat(_source, "PolicyArrivalHandler called");
			var policyReceiveArgs = new PolicyReceivedEventArgs();
			policyReceiveArgs.PolicyActivationCode = (ePAC)policyPac;
			policyReceiveArgs.PolicyType = (ePolicyType)policyType;
			policyReceiveArgs.PolicyGuid = ID;
			ac = GetActivationCode();
			policyReceiveArgs.PolicyXml = GetPolicy(policyReceiveArgs.PolicyType, ac);
			// Copying the event into a local before checking it means an unsubscription on another
			// thread cannot turn it null between the check and the call.
			var handler = PolicyReceived;
			m_Log.DebugFormat(_source, "PolicyArrivalHandler - {0}, handler is {1}", policyReceiveArgs.PolicyXml, handler == null ? "null" : handler.ToString());
			CallHandlerInADifferentThread(policyReceiveArgs, handler);
		}

		/// <summary>
		/// Passes the native array and size to subscribers as received, without validating them.
		/// </summary>
		internal void ActivationStatusChangedNotificationHandler(int[] intArr, int pSize)
		{
			var args = new ActivationStatusNotificationEventArgs();
			args.intArr = intArr;
			args.pSize = pSize;
			var handler = ActivationStatusChanged;
			CallHandlerInADifferentThread(args, handler);
		}

		/// <summary>
		/// Only the license payload type is interpreted; for any other type, PayloadResponse ends
		/// up as an empty string.
		/// </summary>
		internal void LicenseArrivedChangedNotificationHandler(string payloadType, string payloadResponse)
		{
			var args = new PayloadArrivedEventArgs();
			args.PayloadType = payloadType;
			args.PayloadResponse = ParsePayload(payloadType, payloadResponse);
			var handler = PayloadArrived;
			CallHandlerInADifferentThread(args, handler);
		}

		/// <summary>
		/// Copies the operation fields into the args unchanged and raises NewOperationArrived off
		/// the callback thread.
		/// </summary>
		internal void NewOperationArrivedNotificationHandler(Guid operationGUID, UInt32 operationType, string operationContent)
		{
			var args = new NewOperationArrivedArgs();
			args.OperationGUID = operationGUID;
			args.OperationType = operationType;
			args.OperationContent = operationContent;
			var handler = NewOperationArrived;
			CallHandlerInADifferentThread(args, handler);
		}
		#endregion
	}
}
