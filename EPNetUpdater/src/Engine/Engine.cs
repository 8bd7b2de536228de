/*
 * Runs the updater for each product as a single process-wide instance. Init checks the arguments
 * and the environment. Start then visits each product that is not skipped, clears the per-product
 * state, and uses the status last stored in the registry to choose between preparing and running
 * an update or preparing and running a rollback. Preparing an update downloads a definition, or
 * restores one from the reset archives. It then backs up the targets, unpacks the content, saves a
 * reset snapshot and stops services. Run and Rollback retry the task set, and FinalizeUpdate
 * restarts services and writes the result to the registry and telemetry. The fields _status,
 * _action, _comment, _product and the version fields carry state between these steps. A watcher on
 * EPWD can end the run through stopUpdaterEvent once no critical phase is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EPNetUpdater.Misc;
using EPNetUpdater.Parser;
using EPNetUpdater.ServicesManager;
using EPNetUpdater.WAL;
using EPNetUpdater.Entities;
using EPNetUpdater.ExternalUpdates;
using EPNetUpdater.Config;
using EPNetUpdater.Helper;
using System.Threading;
using System.Diagnostics;
using ValteTra.Helper;
using ValteTra.Helper.Service;
using EPNetAssemblyResolver;
using Telemetry;
using RegistryHelper = EPNetUpdater.Helper.RegistryHelper;
using XMLHelper = EPNetUpdater.Helper.XMLHelper;
using CertificateHelper = EPNetUpdater.Helper.CertificateHelper;
using ValteTra.Helper.Log;
using System.Management;
using ValteTra.Helper.FailureHandling;


namespace EPNetUpdater.Engine
{
	/// <summary>
	/// Reached only through Instance. The private constructor sets nothing, so Init must run before
	/// Start or before any method that reads _settings.
	/// </summary>
	public class Engine
	{
		#region static
		/// <summary>
		/// Created eagerly when the type is initialised, so Instance never returns null.
		/// </summary>
		private static readonly Engine _instance = new Engine();
		private static System.Type _source = typeof(EPNetUpdater.Engine.Engine);
		#endregion
		#region Members
		/// <summary>
		/// Upper bound on the number of attempts in both Run and Rollback. Each failed attempt is
		/// followed by a one-minute sleep, so three failures cost about three minutes before
		/// finalisation.
		/// </summary>
		private const int maxTries = 3;
		EngineSettings _settings;
		/// <summary>
		/// Holds the tasks built from _relUpdateDefinition. Start cleans it for each product, and
		/// PrepareRun or PrepareRollBack fills it again.
		/// </summary>
		UpdaterTasks _updaterTasks = new UpdaterTasks();
		/// <summary>
		/// Monitor object shared by WaitForPendingTelemetryRequests, which waits on it, and
		/// OnTelemetryJobsFinished, which pulses it.
		/// </summary>
		object _lock = new object();
		/// <summary>
		/// Set to false while the Run and Rollback task loops change files. It is volatile because
		/// the EPWD watcher reads it on another thread through CheckShutdown.
		/// </summary>
		private volatile bool _selfTerminationAllowed = true;
		/// <summary>
		/// Starts as true and becomes false once the EPWD process is seen to exit. Together with
		/// _selfTerminationAllowed it decides whether stopUpdaterEvent is set.
		/// </summary>
		private volatile bool _isEpwdUp = true;
		/// <summary>
		/// Set after every product has been processed in Start, or early by CheckShutdown.
		/// </summary>
		public ManualResetEvent stopUpdaterEvent = new ManualResetEvent(false);
		public bool IsEpwdUp
		{
			get { return _isEpwdUp; }
			// The setter calls CheckShutdown, so marking EPWD as down can signal the stop at once
			// when no critical phase is running.
			set
			{
				_isEpwdUp = value;
				CheckShutdown();
			}
		}

		/// <summary>
		/// The update definition for the current product. CleanPreviousProduct clears it, and
		/// PrepareRollBack reloads it from the working directory when it is still null.
		/// </summary>
		UpdateXml _relUpdateDefinition;
		/// <summary>
		/// Read from the registry in Init. GetFullProductVersion uses it as a prefix and
		/// GetShortProductVersion strips it again.
		/// </summary>
		private string _defaultProductVersion;

		/// <summary>
		/// Collects per-product results for the whole run in its products dictionary. PostTelemetry
		/// sends it once, from Stop.
		/// </summary>
		private UpdaterOperationResult _telemetryStatus = new UpdaterOperationResult();

		/// <summary>
		/// The two download back ends. DownloadUpdate runs both and prefers the FDT result when it
		/// succeeds.
		/// </summary>
		private WalManagerFDT _walManagerFDT = new WalManagerFDT();
		private WalManagerDC _walManagerDC = new WalManagerDC();
		public EngineStatus _status;
		public EngineAction _action;
		public string _comment;
		EPNetUpdater.Config.Constants.Product _product;
		private List<EPNetUpdater.Config.Constants.Product> _productListToIgnore;
		ManagementEventWatcher _epwdWatcher;
		UpdateXml _resetUpdateDefinition;
		string _currentUpdateVersion;
		string _newUpdateVersion;
		/// <summary>
		/// Download outcome for the current product. It is copied into telemetry by
		/// BuildProductInfo, and CleanPreviousProduct resets it to NotRun.
		/// </summary>
		private WalReturnStatus _finalDownloadResult;
		#endregion

		#region Singleton
		public static Engine Instance
		{
			get { return _instance; }
		}
		#endregion

		#region Interface
		/// <summary>
		/// Processes the products one at a time, in enum order, on the calling thread. It returns
		/// only if no path reaches Environment.Exit through Stop.
		/// </summary>
		public void Start()
		{
			// The version from the arguments is captured once because InitUpdate overwrites
			// _settings.ProductVersion with the prefixed form. With default "X" and argument "7",
			// every product gets "X_7". Reading the setting again for the second product would
			// give "X_X_7".
			string productVersion = _settings.ProductVersion;

			foreach (EPNetUpdater.Config.Constants.Product product in Enum.GetValues(typeof(EPNetUpdater.Config.Constants.Product)))
			{
				if (ShouldSkip(product))
					continue;
				// Runs before _product changes, so no version, comment or WAL data from the
				// previous product reaches the telemetry of the next one.
				CleanPreviousProduct();
				_product = product;
				CallbackLogManager.Instance.InfoFormat(_source, "----------------------------- Starting update for product: {0} -------------------------------------", _product.GetEnumDescription());
				_updaterTasks.Clean();
				ScManager.Instance.Clear();
				InitUpdate(productVersion);
				Update();
				// Only an update that ends as Succeeded counts here. An up-to-date product also
				// logs Success, because PrepareRun leaves _action as Update. A rollback that
				// succeeds logs Error.
				var isUpdateFinishSuccessfully = _action == EngineAction.Update && _status == EngineStatus.Succeeded;
				CallbackLogManager.Instance.InfoFormat(_source, "Product update finished with status: {0}", isUpdateFinishSuccessfully ? "Success" : "Error");
			}

			stopUpdaterEvent.Set();
		}

		/// <summary>
		/// Brings the per-product state back to its initial values. The WAL managers are cleaned as
		/// well, because BuildProductInfo reads their telemetry data.
		/// </summary>
		private void CleanPreviousProduct()
		{
			_status = EngineStatus.Unknown;
			_action = EngineAction.None;
			_currentUpdateVersion = _newUpdateVersion = null;
			_finalDownloadResult = WalReturnStatus.NotRun;
			_relUpdateDefinition = null;
			_comment = "";

			_walManagerDC.CleanWal();
			_walManagerFDT.CleanWal();
		}

		/// <summary>
		/// A product whose ImageUpdate attribute is true is skipped unless the ImageUpdate setting
		/// is on. Any product in the parsed ignore list is also skipped.
		/// </summary>
		private bool ShouldSkip(EPNetUpdater.Config.Constants.Product product)
		{
			var isImageProduct = product.GetEnumAttributeValue<ImageUpdateAttribute, bool>();
			var skipImageProduct = isImageProduct && !_settings.ImageUpdate;
			return skipImageProduct || (_productListToIgnore != null && _productListToIgnore.Contains(product));
		}

		/// <summary>
		/// Points the configuration and registry helpers at _product first, so every later registry
		/// read or write and every configured path applies to this product.
		/// </summary>
		private void InitUpdate(string productVersion)
		{
			ConfigurationManager.Instance.SetProduct(_product);
			RegistryHelper.SetProduct(_product);

			_settings.ProductVersion = GetFullProductVersion(productVersion);

			CallbackLogManager.Instance.InfoFormat(_source, "Product version for {0} : {1}", _product.ToString(), _settings.ProductVersion);

			// Set enviroment variable
			this.InitEnvVariable();

			// For a reset, the stored status is forced to Succeeded so that Update takes the
			// PrepareRun path instead of a rollback. The stored product version and blade mask are
			// cleared.
			if (_settings.Reset)
			{
				RegistryHelper.SetStatus(EngineStatus.Succeeded);
				RegistryHelper.SetProductVersion("");
				RegistryHelper.SetBladeMask("");
			}
		}

		/// <summary>
		/// A predefined version from the configuration takes priority. Otherwise an argument that
		/// differs from the registry default gets the default as a prefix: default "X" with
		/// argument "7" gives "X_7", and argument "X" stays "X".
		/// </summary>
		private string GetFullProductVersion(string productVersion)
		{
			if (!String.IsNullOrEmpty(ConfigurationManager.Instance.PredefinedVersion))
			{
				return ConfigurationManager.Instance.PredefinedVersion;
			}

			if (productVersion != _defaultProductVersion)
			{
				return _defaultProductVersion + "_" + productVersion;
			}
			else
			{
				return productVersion;
			}
		}

		/// <summary>
		/// Copies each configured name/value pair into the process environment, so child processes
		/// and path expansion see them.
		/// </summary>
		internal void InitEnvVariable()
		{
			foreach (var kvPair in ConfigurationManager.Instance.EnvVariables)
			{
				Environment.SetEnvironmentVariable(kvPair.Key, kvPair.Value);
			}
		}

		/// <summary>
		/// Dispatches on the status saved by the previous run. PrepareUpgrade and Succeeded start a
		/// new update. PrepareRollBack, Running and Failed mean the last run did not finish
		/// cleanly, so its changes are rolled back. Any other status matches no case and does
		/// nothing.
		/// </summary>
		private void Update()
		{
			_status = RegistryHelper.GetStatus();
			CallbackLogManager.Instance.InfoFormat(_source, "Engine last update status: {0}", _status.ToString());

			switch (_status)
			{
				case EngineStatus.PrepareUpgrade:
				case EngineStatus.Succeeded:
					{
						if (PrepareRun())
						{
							// Stop ends the process through Environment.Exit with forceStop set.
							// Once the replacement updater is launched, no further products are
							// processed and pending telemetry is not waited for.
							if (XMLHelper.IsReplaceUpdaterNeeded(_relUpdateDefinition))
							{
								CallbackLogManager.Instance.InfoFormat(_source, "PrepareRun succeeded. RunReplaceUpdater");
								RunReplaceUpdater();
								_status = EngineStatus.Succeeded;
								// Replace Updater suppose to handle the service, no need to run services
								EPNetUpdater.Engine.Engine.Instance.Stop(ErrorCode.SUCCESS, forceStop: true);
								break;
							}

							CallbackLogManager.Instance.InfoFormat(_source, "PrepareRun succeeded. Run");
							Run();
							// Failed can come from exhausted retries, from a service handshake
							// failure during finalisation, or from an exception. The rollback then
							// reuses the loaded _relUpdateDefinition, so PrepareRollBack does not
							// reload the tasks.
							if (_status == EngineStatus.Failed)
							{
								// in case of exception during Run we call Rollback
								goto case EngineStatus.PrepareRollBack;
							}
							// Run clears this flag and does not set it back, so it is restored
							// here before a pending EPWD stop is honoured.
							_selfTerminationAllowed = true;
							CheckShutdown();
						}
						else
						{
							CallbackLogManager.Instance.InfoFormat(_source, "PrepareRun failed");
						}
						break;
					}
				case EngineStatus.PrepareRollBack:
				case EngineStatus.Running:
				case EngineStatus.Failed:
					{
						if (PrepareRollBack())
						{
							Rollback();
						}
						break;
					}
			}
		}

		/// <summary>
		/// The watcher is stopped first so that no EPWD event arrives while the process exits.
		/// Telemetry is posted, drained unless forceStop is set, and disposed before
		/// Environment.Exit ends the process with the numeric error code.
		/// </summary>
		public void Stop(ErrorCode err, bool forceStop = false)
		{
			if (_epwdWatcher != null)
			{
				_epwdWatcher.Stop();
			}
			PostTelemetry();

			if (!forceStop)
			{
				WaitForPendingTelemetryRequests();
			}

			Telemetry.EPTelemetry.Instance.Dispose();

			CallbackLogManager.Instance.InfoFormat(_source, "-------------- Updater Exiting with error code: {0} --------------", err.ToString());

			Environment.Exit((int)err);
		}

		/// <summary>
		/// The IsFinished check and Monitor.Wait share _lock, so a pulse from
		/// OnTelemetryJobsFinished cannot slip in between them. Monitor.Wait releases the lock
		/// while it waits. After the one-minute timeout the method returns anyway and only logs
		/// whether sending finished.
		/// </summary>
		private void WaitForPendingTelemetryRequests()
		{
			lock (_lock)
			{
				if (Telemetry.EPTelemetry.Instance.IsFinished)
				{
					return;
				}

				CallbackLogManager.Instance.DebugFormat(_source, "Waiting for telemetry to finish sending all messages");
				Monitor.Wait(_lock, TimeSpan.FromMinutes(1)); // timeout at most one minute.. if not sent untill then we are quiting..
				CallbackLogManager.Instance.DebugFormat(_source, "Finished sending telemetry: {0}", Telemetry.EPTelemetry.Instance.IsFinished);
			}
		}

		/// <summary>
		/// HandleServices may lower _status to Failed. SaveUpdaterInfo therefore runs after it so
		/// that the registry keeps the final status, and telemetry is filled last from the same
		/// state.
		/// </summary>
		private void FinalizeUpdate()
		{
			SetComment();

			// handle services
			CallbackLogManager.Instance.InfoFormat(_source, "<--- Finalizing ---> {0}", _action.ToString());
			HandleServices();

			// save updater's info
			SaveUpdaterInfo();

			// fill telemetry product info results
			FillProductInfoTelemetry();
		}

		/// <summary>
		/// Only the four update/rollback by succeeded/failed pairs set a comment. Any other pair
		/// leaves _comment as it was.
		/// </summary>
		private void SetComment()
		{
			if (_action == EngineAction.Update && _status == EngineStatus.Succeeded)
			{
				_comment = "machine udpated successfully";
			}
			else if (_action == EngineAction.Update && _status == EngineStatus.Failed)
			{
				_comment = "machine failed to update";
			}
			else if (_action == EngineAction.Rollback && _status == EngineStatus.Succeeded)
			{
				_comment = "machine rollbacked successfully";
			}
			else if (_action == EngineAction.Rollback && _status == EngineStatus.Failed)
			{
				_comment = "machine failed to rollback";
			}
		}

		/// <summary>
		/// A successful update also stores the definition and product versions. A rollback or a
		/// failure stores only the status, so the next run still compares against the version
		/// stored earlier.
		/// </summary>
		private void SaveUpdaterInfo()
		{
			RegistryHelper.SetStatus(_status);
			switch (_action)
			{
				case EngineAction.Update:
					{
						if (_status == EngineStatus.Succeeded)
						{
							RegistryHelper.SetDefinitionVersion(_newUpdateVersion);
							RegistryHelper.SetProductVersion(_settings.ProductVersion);
						}
						break;
					}
			}
		}

		/// <summary>
		/// After success, services are started and must complete the message handshake, or the
		/// status becomes Failed. After a failed rollback, services are restarted anyway. A failed
		/// update starts nothing here, because Update then rolls back, which finalises again.
		/// </summary>
		private void HandleServices()
		{
			CallbackLogManager.Instance.DebugFormat(_source, "Handling services on {0} {1}", this._action.ToString(), this._status.ToString());
			if (_status == EngineStatus.Succeeded)
			{
				try
				{
					ScManager.Instance.StartRelevantServices();
					if (!ScManager.Instance.SendMsg())
					{
						_status = EngineStatus.Failed;
						return;
					}
					if (!ScManager.Instance.WaitForMsg())
					{
						_status = EngineStatus.Failed;
					}
				}
				catch (StartServiceException ex)
				{
					this._status = EngineStatus.Failed;
					SetComment();
					FillProductInfoTelemetryWithError("Start services failed. Error: " + ExceptionErrorMessage.GetExceptionError(ex));
				}
			}
			else if (_status == EngineStatus.Failed && _action == EngineAction.Rollback)
			{
				ScManager.Instance.StartRelevantServices();
			}
		}

		/// <summary>
		/// Launches the replacement updater and does not wait for it. With ProductVersion "X_7",
		/// default "X", a key and Reset set, the arguments become " -v 7 -k &lt;key&gt; -r ".
		/// </summary>
		private void RunReplaceUpdater()
		{
			CallbackLogManager.Instance.Debug(_source, "try run replace updater");
			Process proc = new Process();
			proc.StartInfo.FileName = Path.Combine(Environment.ExpandEnvironmentVariables(ConfigurationManager.Instance.ReplaceUpdaterDirectory), "EPNetReplaceUpdater.exe");
			proc.StartInfo.Arguments += " -v " + GetShortProductVersion(_settings.ProductVersion);
			proc.StartInfo.Arguments += _settings.CertificateKey.IsNullOrWhiteSpace() ? "" : " -k " + _settings.CertificateKey;
			proc.StartInfo.Arguments += _settings.Reset ? " -r " : "";
			CallbackLogManager.Instance.DebugFormat(_source, "Running {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments);
			proc.Start();
		}

		/// <summary>
		/// The status is always set to Failed. The exception details go into the product telemetry
		/// only when telemetry sending is on; otherwise they are only logged.
		/// </summary>
		private void LogExceptionTelemetry(string message, Exception ex)
		{
			this._status = EngineStatus.Failed;
			if (_settings.SendTelemetry)
			{
				CallbackLogManager.Instance.Error(_source, message, ex, TelemetryStability.Exception);
				FillProductInfoTelemetryWithError(message + ExceptionErrorMessage.GetExceptionError(ex));
			}
			else
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "{0}, Exception: {1}", message, ExceptionErrorMessage.GetExceptionError(ex));
			}
		}

		/// <summary>
		/// Signals the stop only when EPWD has exited and the engine is outside the Run or Rollback
		/// task loops. It is called both from the IsEpwdUp setter and after those loops end.
		/// </summary>
		public void CheckShutdown()
		{
			if (!_isEpwdUp && _selfTerminationAllowed)
			{
				Loghelper.Instance.Info(_source, "Installer running. Updater not in critical phase. shutting down.");
				stopUpdaterEvent.Set();
			}
		}

		#endregion

		private Engine()
		{
		}

		/// <summary>
		/// Returns false when the run must not go on: another instance is running, the arguments
		/// are bad, or no default product version is stored. The telemetry fields for that outcome
		/// are set first so that a later Stop can post them.
		/// </summary>
		public bool Init(string[] args)
		{
			CallbackLogManager.Instance.InfoFormat(_source, "-------------- Updater Init Version: " + AssemblyHelper.GetEntryAssemblyVersion() + "--------------");
			CallbackLogManager.Instance.InfoFormat(_source, "Arguments: {0}", string.Join(",", args));

			_action = EngineAction.None;
			_settings = new EngineSettings();

			// The global handler is attached only when no debugger is attached, so under a
			// debugger unhandled exceptions reach the debugger directly.
			if (!Debugger.IsAttached)
			{
				AppDomain.CurrentDomain.UnhandledException += OnCurrentDomain_UnhandledException;
			}
			InitTelemetry();

			RegistryHelper.NotifyTEAboutUpdaterExecution();

			int currPid = Process.GetCurrentProcess().Id;
			// Another process with the same name counts only if CertificateHelper.IsSignedByCP
			// accepts its file. That process makes this run record success and return false.
			var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
			if (processes.Any(p => p.Id != currPid && CertificateHelper.IsSignedByCP(p.GetFullPath())))
			{
				HandleInstanceAlreadyRunning();
				return false;
			}

			// ParseCmdArgs replaces _settings through its out parameter. The instance created
			// above keeps _settings non-null for telemetry before parsing. Without Reset, a
			// certificate key is required.
			if (!ParserHelper.ParseCmdArgs(args, out _settings) || (!_settings.Reset && string.IsNullOrWhiteSpace(_settings.CertificateKey)))
			{
				string msg = "Bad arguments, Settings=> " + _settings.ToString();
				CallbackLogManager.Instance.Error(_source, msg);
				GeneralErrorTelemetry(msg);
				return false;
			}
			// The result of ParseIgnoreList is not checked. Invalid names are only logged, and the
			// valid ones are still ignored.
			if (!string.IsNullOrEmpty(_settings.IgnoreList))
				ParseIgnoreList(_settings.IgnoreList, out _productListToIgnore);

			_defaultProductVersion = EPNetUpdater.Helper.RegistryHelper.GetDefaultProductVersion();
			if (String.IsNullOrEmpty(_defaultProductVersion))
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "Unable to find default product version in the registry", _settings.ToString());
				GeneralErrorTelemetry("Unable to find default product version in the registry");
				return false;
			}

			HandleE2Mode();

			CallbackLogManager.Instance.DebugFormat(_source, "Settings=> {0}", _settings.ToString());

			return true;
		}

		public void HandleE2Mode()
		{
			if (_settings.IsE2)
			{
				ConfigurationManager.Instance.ChangeBladeMaskForE2Mode();
			}
		}

		/// <summary>
		/// Splits on commas and upper-cases each name before parsing. One unknown name makes the
		/// result false, while the other names are still added; "abs" becomes Product.ABS.
		/// </summary>
		public bool ParseIgnoreList(string ignoreList, out List<EPNetUpdater.Config.Constants.Product> productListToIgnore)
		{
			bool returnValue = true;
			string[] productNames = ignoreList.Split(',');
			productListToIgnore = new List<EPNetUpdater.Config.Constants.Product>();
			EPNetUpdater.Config.Constants.Product result;
			foreach (var product in productNames)
			{
				if (!EnumHelper.TryParse<EPNetUpdater.Config.Constants.Product>(product.ToUpper(), out result))
				{
					CallbackLogManager.Instance.ErrorFormat(_source, "Incorrect product ignore list. {0} is not a valid product.", product.ToUpper());
					returnValue = false;
				}
				else
				{
					productListToIgnore.Add(result);
					CallbackLogManager.Instance.InfoFormat(_source, "Product {0} will be ignored", product.ToUpper());
				}
			}
			return returnValue;


		}


		/// <summary>
		/// Subscribes to JobsFinished so that WaitForPendingTelemetryRequests is woken when
		/// telemetry has sent everything.
		/// </summary>
		private void InitTelemetry()
		{
			// Only used for creating the instance to give TE chance to subscribe to static events
			var instance = Telemetry.EPTelemetry.Instance;

			Telemetry.EPTelemetry.Instance.JobsFinished += new EventHandler<EventArgs>(OnTelemetryJobsFinished);
		}

		/// <summary>
		/// A second instance is reported as success, and that status is written to the registry.
		/// </summary>
		private void HandleInstanceAlreadyRunning()
		{
			this._comment = "unable to start because an instance is already running";
			this._status = EngineStatus.Succeeded;
			CallbackLogManager.Instance.Info(_source, this._comment);
			RegistryHelper.SetStatus(_status);
			GeneralSuccessTelemetry(this._comment);
		}

		/// <summary>
		/// The pulse is sent under _lock, as Monitor requires, and wakes the thread waiting in
		/// WaitForPendingTelemetryRequests.
		/// </summary>
		private void OnTelemetryJobsFinished(object sender, EventArgs e)
		{
			lock (_lock)
			{
				Monitor.Pulse(_lock); // using Pulse and not PulseAll, because the statuses of all telemetry jobs are on the same lock object and should be atomic.
			}
		}

		internal void InitLogging()
		{
			// The log instance is created from the log4net config next to the executable only when
			// none exists yet. It is then attached to CallbackLogManager.
			if (!Loghelper.HasInstance())
			{
				var logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EPNetUpdater.log4net.config");

				Loghelper.CreateInstance(logFilePath);
			}

			CallbackLogManager logManager = CallbackLogManager.Instance;
			logManager += Loghelper.Instance;
		}

		/// <summary>
		/// Reverses GetFullProductVersion for the replacement updater's -v argument. "X_7" with
		/// default "X" becomes "7". A value equal to the lower-cased default is returned unchanged.
		/// </summary>
		private string GetShortProductVersion(string productVersion)
		{
			if (productVersion != _defaultProductVersion.ToLower())
			{
				return productVersion.Replace(_defaultProductVersion + "_", "");
			}

			return productVersion;
		}

		/// <summary>
		/// Throws when no EPWD process exists. Only the first process found is watched. On Unix its
		/// Exited event is used; elsewhere a WMI stop-trace query filtered on its process id is
		/// used.
		/// </summary>
		internal void InstallerMonitor()
		{
			Process[] targetProcess = Process.GetProcessesByName(@"EPWD");
			if (targetProcess.Length == 0)
			{
				throw new Exception("epwd not running");
			}
			if (EnvironmentHelper.IsUnix)
			{
				// No WMI under Mono: the process's own exit event gives the same notification.
				targetProcess[0].EnableRaisingEvents = true;
				targetProcess[0].Exited += (sender, e) => OnEpwdStopped("EPWD");
				return;
			}
			_epwdWatcher = new ManagementEventWatcher(
				new WqlEventQuery(string.Format("SELECT * FROM Win32_ProcessStopTrace WHERE ProcessID = {0}", targetProcess[0].Id)));

			// Watch the watcher and get its notification
			_epwdWatcher.EventArrived += new EventArrivedEventHandler(EpwdWatcher_EventArrived);

			// Start the watcher and wait for events
			_epwdWatcher.Start();
		}

		/// <summary>
		/// Runs on a WMI callback thread, so the shutdown decision reads the volatile flags.
		/// </summary>
		private void EpwdWatcher_EventArrived(object sender, EventArrivedEventArgs e)
		{
			OnEpwdStopped(e.NewEvent.Properties["ProcessName"].Value.ToString());
		}

		/// <summary>
		/// Setting IsEpwdUp runs CheckShutdown, which may signal stopUpdaterEvent right away.
		/// </summary>
		private void OnEpwdStopped(string processName)
		{
			Loghelper.Instance.Info(_source, "Installer is about to start (" + processName + " terminated)");
			IsEpwdUp = false;
		}

		/// <summary>
		/// Adds the common directory as an assembly probing location.
		/// </summary>
		internal void ResolveRemoteDependencies()
		{
			AssemblyResolver.AddDirectory(Paths.TPCommonDirectory);
		}

		#region Unhandled Exception
		/// <summary>
		/// Passes the exception to the failure helper, with the data directory, and logs it as a
		/// crash for telemetry.
		/// </summary>
		private static void OnCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			UnhandledExceptionHelper.HandleUnhandledException(e, EPNetUpdater.Config.ConfigurationManager.Instance.DataDirectory, "EPNetUpdater");
			CallbackLogManager.Instance.ErrorUnhandled(_source, string.Format("Unhandled exception occurred in {0}", "EPNetUpdater"), e, TelemetryStability.Crash);
		}
		#endregion

		#region Reset Factory
		/// <summary>
		/// Lists the file and directory entry names of one reset archive, with duplicates removed.
		/// The reset writers use it to know which task paths are already stored.
		/// </summary>
		internal class ResetZipEntries
		{
			private IEnumerable<string> _files;

			private IEnumerable<string> _directories;

			internal ResetZipEntries(String archiveName)
			{
				_files = ZipHelper.EnumerateZipArchiveEntries(archiveName).Distinct();
				_directories = ZipHelper.EnumerateZipArchiveDirectories(archiveName).Distinct();
			}

			internal bool Contains(FileSystemTask task)
			{
				if (task is FileTaskXML)
				{
					return (_files.Contains(task.SrcPath));
				}
				if (task is DirTaskXML)
				{
					// Directory entries in the archive end with a backslash, so the task path is
					// normalised the same way before the comparison.
					return (_directories.Contains(task.SrcPath.AppendIfNotPresent("\\")));
				}
				return false;
			}

			internal IEnumerable<string> Files { get { return _files; } }
			internal IEnumerable<string> Directories { get { return _directories; } }

		}

		/// <summary>
		/// The first run, or a run after a reset, rebuilds both reset archives from the backup.
		/// Later runs merge the stored reset definition with the current one and add only the
		/// entries still missing.
		/// </summary>
		public void SaveResetFactory()
		{
			if (IsFirstRun())
			{
				CreateResDefinition();
				WriteNewResetFiles();
			}
			else
			{
				UpdateResetDefinition();
				AddDirectoriesToResetArchive();
				WriteExistingResetFiles();
			}
		}

		internal void CreateResDefinition()
		{
			_resetUpdateDefinition = XMLHelper.CreateResDefinition(ConfigurationManager.Instance.RelDefinitionFullName);
		}

		/// <summary>
		/// Each task with a source path that is not yet stored is added to its own archive, either
		/// the updater archive or the regular one. The archive is opened in Update mode for each
		/// such task. The hashes of the whole archives are then recomputed, so the written
		/// definition matches the final zip files.
		/// </summary>
		internal void WriteExistingResetFiles()
		{
			ResetZipEntries entriesRegular = new ResetZipEntries(ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
			ResetZipEntries entriesUpdater = new ResetZipEntries(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName);

			foreach (ArchiveXml archive in _resetUpdateDefinition.Archives)
			{
				var entries = archive.UpdaterArchive ? entriesUpdater : entriesRegular;
				var archiveName = archive.UpdaterArchive ? ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName : ConfigurationManager.Instance.ResetUpdaterArchiveFullName;
				foreach (FileSystemTask task in archive.Tasks)
				{
					if (!String.IsNullOrEmpty(task.SrcPath) && !entries.Contains(task))
					{
						using (ZipArchive zipArchive = ZipFile.Open(archiveName, ZipArchiveMode.Update))
						{
							AddToResetArchive(zipArchive, task);
						}
					}
				}
			}
			// AddDirectoriesToResetArchive adds only directory entries that are not yet in the
			// archive, so calling it again after SaveResetFactory has called it causes no
			// duplicates.
			AddDirectoriesToResetArchive();
			foreach (ArchiveXml archive in _resetUpdateDefinition.Archives)
			{
				if (archive.UpdaterArchive)
				{
					archive.SHA1 = HashHelper.ComputeSHA1(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName);
				}
				else
				{
					archive.SHA1 = HashHelper.ComputeSHA1(ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
				}
			}
			File.WriteAllText(ConfigurationManager.Instance.ResetDefinitionFullName, _resetUpdateDefinition.ToString(), Encoding.UTF8);
		}

		internal void WriteNewResetFiles()
		{
			// ZipArchiveMode.Create opens the file as a new file, so existing archives must be
			// deleted before they are rebuilt.
			if (File.Exists(ConfigurationManager.Instance.ResetUpdaterArchiveFullName))
			{
				File.Delete(ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
			}
			if (File.Exists(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName))
			{
				File.Delete(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName);
			}
			using (ZipArchive archive = ZipFile.Open(ConfigurationManager.Instance.ResetUpdaterArchiveFullName, ZipArchiveMode.Create))
			{
				foreach (FileSystemTask task in _resetUpdateDefinition.GetRegularArchives().SelectMany(arch => arch.Tasks))
				{
					// Delete tasks in the regular archives are left out, because a file the update
					// deletes still has no content to store. Every task in the updater archive is
					// added.
					if (task.TaskAction != TaskActionXml.Delete)
					{
						AddToResetArchive(archive, task);
					}
				}
			}

			using (ZipArchive archive = ZipFile.Open(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName, ZipArchiveMode.Create))
			{
				foreach (FileSystemTask task in _resetUpdateDefinition.GetUpdaterArchive().Tasks)
				{
					AddToResetArchive(archive, task);
				}
			}
			AddDirectoriesToResetArchive();
			foreach (ArchiveXml archive in _resetUpdateDefinition.Archives)
			{
				if (archive.UpdaterArchive)
				{
					archive.SHA1 = HashHelper.ComputeSHA1(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName);
				}
				else
				{
					archive.SHA1 = HashHelper.ComputeSHA1(ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
				}
			}
			File.WriteAllText(ConfigurationManager.Instance.ResetDefinitionFullName, _resetUpdateDefinition.ToString(), Encoding.UTF8);
		}

		/// <summary>
		/// Stores the backed-up copy, not the live file. CreateBackup must therefore already have
		/// run. The task's SHA1 is updated from that backup before the definition is written. For
		/// SrcPath "bin\a.dll", BackupDirectory\bin\a.dll is stored as entry "bin\a.dll".
		/// </summary>
		internal void AddToResetArchive(ZipArchive archive, FileSystemTask task)
		{
			string backupFilePath = Path.Combine(ConfigurationManager.Instance.BackupDirectory, task.SrcPath);
			string destPath = Path.GetDirectoryName(task.SrcPath);

			if (task is DirTaskXML)
			{
				task.SHA1 = HashHelper.ComputeDirectorySHA1(backupFilePath);
				string backedupDirName = ValteTra.Helper.DirectoryHelper.GetLastChild(backupFilePath);
				var backedupFiles = ValteTra.Helper.DirectoryHelper.ListFiles(backupFilePath);
				foreach (string backedupFile in backedupFiles)
				{
					string backedupFileDir = Path.GetDirectoryName(backedupFile);
					// The entry keeps the file's subfolder relative to the backed-up directory. A
					// file in the backup's "sub" folder is stored under destPath, then the last
					// child name, then "sub".
					string destDir = Path.Combine(destPath, backedupDirName, backedupFileDir.Replace(backupFilePath, "").TrimStart('\\', Path.DirectorySeparatorChar));
					archive.CreateEntryFromFile(backedupFile, Path.Combine(destDir, Path.GetFileName(backedupFile)));
				}
			}
			else
			{
				task.SHA1 = HashHelper.ComputeSHA1(backupFilePath);
				archive.CreateEntryFromFile(backupFilePath, Path.Combine(destPath, Path.GetFileName(backupFilePath)));
			}
		}

		internal void UpdateResetDefinition()
		{
			UpdateXml currentGeneralUpdateXml = XMLHelper.CreateResDefinition(ConfigurationManager.Instance.RelDefinitionFullName);
			UpdateXml existingResetDefinition = XMLHelper.GetResDefinition();
			_resetUpdateDefinition = XMLHelper.MergeUpdates(existingResetDefinition, currentGeneralUpdateXml);
		}

		/// <summary>
		/// Returns true when no definition version is stored, when the stored version is "0" (after
		/// a reset), or when both the reset archive and the reset definition are missing. If only
		/// one of them is missing, the result is false.
		/// </summary>
		public bool IsFirstRun()
		{
			string updateVer = RegistryHelper.GetUpdateDefinitionVersion();
			if (String.IsNullOrWhiteSpace(updateVer) || updateVer.Equals("0"))
			{
				return true;
			}
			if (!File.Exists(ConfigurationManager.Instance.ResetUpdaterArchiveFullName) &&
				!File.Exists(ConfigurationManager.Instance.ResetDefinitionFullName))
			{
				return true;
			}

			return false;
		}

		internal void AddDirectoriesToResetArchive()
		{
			CallbackLogManager.Instance.InfoFormat(_source, "AddDirectoriesToResetArchive _resetUpdateDefinition={0}, ConfigurationManager.Instance.ResetUpdaterArchiveFullName = {1}", _resetUpdateDefinition, ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
			AddDirectoriesToResetArchive(_resetUpdateDefinition, ConfigurationManager.Instance.ResetUpdaterArchiveFullName);
		}

		/// <summary>
		/// Collects the directory tasks of the regular archives, normalised with a trailing
		/// backslash, so "logs" becomes "logs\". Only those not yet present are added to an
		/// existing archive, as empty entries. Nothing happens when there are no directories or the
		/// archive is missing.
		/// </summary>
		internal void AddDirectoriesToResetArchive(UpdateXml xml, string archiveName)
		{
			HashSet<string> directories = new HashSet<string>();

			foreach (DirTaskXML task in xml.GetRegularArchives().SelectMany(arch => arch.Tasks.OfType<DirTaskXML>()))
			{
				if (!String.IsNullOrEmpty(task.SrcPath))
				{
					directories.Add(task.SrcPath.AppendIfNotPresent("\\"));
				}
			}

			if (directories.Count != 0 &&
				File.Exists(archiveName))
			{
				using (ZipArchive zipArchive = ZipFile.Open(archiveName, ZipArchiveMode.Update))
				{
					var dirsToCreate = directories.Where(dir => !zipArchive.Entries.Any(entry => entry.FullName == dir));
					foreach (string dir in dirsToCreate)
					{
						CallbackLogManager.Instance.InfoFormat(_source, "Adding directory {0} to reset archive", dir);
						zipArchive.CreateEntry(dir);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// PrepareRollBack is written to the registry first, so that a crash from here on makes the
		/// next run's Update resume the rollback. The definition and tasks are loaded from the
		/// working directory only when no earlier step left them in memory.
		/// </summary>
		public bool PrepareRollBack()
		{
			_action = EngineAction.Rollback;
			_status = EngineStatus.PrepareRollBack;
			_comment = "";
			try
			{
				RegistryHelper.SetStatus(EngineStatus.PrepareRollBack);
				if (_relUpdateDefinition == null)
				{
					_relUpdateDefinition = XMLHelper.GetRelUpdateDefinition();
					if (_relUpdateDefinition == null)
					{
						throw new Exception("Relevant XML does't exist in working directory");
					}

					if (XMLHelper.IsEmpty(_relUpdateDefinition))
					{
						throw new Exception("Relevant XML is empty");
					}
					_updaterTasks.Init(_relUpdateDefinition);
				}
				ScManager.Instance.Init(_relUpdateDefinition);
				ScManager.Instance.StopRelevantServices();
				return true;
			}
			catch (StopServiceException ex)
			{
				LogExceptionTelemetry("Stop service failed during rollback preparation", ex);
				try
				{
					ScManager.Instance.StartRelevantServices();
				}
				catch (StartServiceException exStart)
				{
					LogExceptionTelemetry("Start service failed during rollback preparation after we did not manage to start it.", exStart);
				}
			}
			catch (Exception ex)
			{
				LogExceptionTelemetry("An exception occurred during rollback preparation.", ex);
			}

			return false;
		}

		//run the rollback operations... iff prepare phase was successful
		public void Rollback()
		{
			try
			{
				_action = EngineAction.Rollback;
				_status = EngineStatus.Failed;
				int i = 0;
				_selfTerminationAllowed = false;
				while (i < maxTries)
				{
					_updaterTasks.RollBack();
					if (_updaterTasks.Tasks.All(task => task.IsRollbackSucceeded))
					{
						_status = EngineStatus.Succeeded;
						break;
					}
					i++;
					CallbackLogManager.Instance.DebugFormat(_source, "Run upgrade {0}/{1}", i, maxTries);
					Thread.Sleep(TimeSpan.FromMinutes(1));
				}
				FinalizeUpdate();
				_selfTerminationAllowed = true;
				CheckShutdown();
			}
			catch (Exception e)
			{
				LogExceptionTelemetry("An exception occurred during rollback tasks.", e);
			}
		}

		//update only. run the update operations.. if prepare phase was successful
		public void Run()
		{
			try
			{
				RegistryHelper.SetStatus(EngineStatus.Running);
				_action = EngineAction.Update;
				_status = EngineStatus.Failed;
				int i = 1;
				_selfTerminationAllowed = false;
				while (i <= maxTries)
				{
					CallbackLogManager.Instance.DebugFormat(_source, "Run upgrade - {0}/{1} attempt", i, maxTries);
					_updaterTasks.Run();
					if (_updaterTasks.Tasks.All(task => task.IsUpgradeSucceeded))
					{
						_status = EngineStatus.Succeeded;
						break;
					}
					i++;
					Thread.Sleep(TimeSpan.FromMinutes(1));
				}

				FinalizeUpdate();
			}
			catch (Exception e)
			{
				LogExceptionTelemetry("An exception occurred during run tasks.", e);
			}
		}

		#region Telemetry
		/// <summary>
		/// Adds a NotRun entry for every product value, so telemetry after an early Init failure
		/// still lists each product.
		/// </summary>
		public void GeneralErrorTelemetry(string errorMessage)
		{
			CallbackLogManager.Instance.Info(_source, "HandleGeneralError telemetry message");

			_telemetryStatus.GeneralErrorMessage = errorMessage;
			foreach (EPNetUpdater.Config.Constants.Product product in Enum.GetValues(typeof(EPNetUpdater.Config.Constants.Product)))
			{
				var pi = new ProductInfo
				{
					ProductDisplayName = product.GetEnumDescription(),
					FinalDownloadResult = WalReturnStatus.NotRun.ToSafeString()
				};
				this._telemetryStatus.products[product] = pi;
			}
		}

		/// <summary>
		/// Records the message without any per-product entries, for runs that end early without
		/// counting as an error.
		/// </summary>
		public void GeneralSuccessTelemetry(string errorMessage)
		{
			CallbackLogManager.Instance.Info(_source, "HandleGeneralSuccess telemetry message");

			_telemetryStatus.GeneralErrorMessage = errorMessage;
		}

		/// <summary>
		/// _settings is null only before Init. With telemetry off, a ping is posted instead of the
		/// collected results.
		/// </summary>
		public void PostTelemetry()
		{
			if (_settings == null)
			{
				CallbackLogManager.Instance.Error(_source, "Telemetry was called but wasn't initialized.");
				return;
			}

			if (!_settings.SendTelemetry)
			{
				PostPingTelemetry();
				CallbackLogManager.Instance.Error(_source, "SendTelemetry is false");
				return;
			}

			CallbackLogManager.Instance.Info(_source, "PostTelemetry");

			_telemetryStatus.IsReset = _settings.Reset;

			if (!string.IsNullOrEmpty(_settings.ReplaceUpdaterOutputCode))
			{
				// Only "0" and "1" are converted, so int.Parse never sees any other text here.
				if (_settings.ReplaceUpdaterOutputCode == "0" || _settings.ReplaceUpdaterOutputCode == "1")
				{
					_telemetryStatus.ReplaceUpdaterReturnCode = int.Parse(_settings.ReplaceUpdaterOutputCode);
				}
			}

			_telemetryStatus.MachineName = Environment.MachineName;
			_telemetryStatus.CertificateKey = _settings.CertificateKey;
			_telemetryStatus.UpdaterTag = _settings.ProductVersion;
			_telemetryStatus.IsTelemetryOn = true;

			string json;
			if (JsonHelper.TrySerialize(_telemetryStatus, out json, false))
			{
				CallbackLogManager.Instance.Info(_source, json);
				Telemetry.EPTelemetry.Instance.PostSplitStringTelemetry(json, TelemetryInformation.ExecutionStatusNew);
			}
			else
			{
				CallbackLogManager.Instance.Error(_source, "Failed to serialize telemetry data");
			}
		}

		//this is when the telemetry is off, we report a ping
		private void PostPingTelemetry()
		{
			var pingStatus = new UpdaterOperationResult();
			pingStatus.IsReset = _settings.Reset;
			pingStatus.CertificateKey = _settings.CertificateKey;
			pingStatus.UpdaterTag = _settings.ProductVersion;
			pingStatus.IsTelemetryOn = false;
			pingStatus.GeneralErrorMessage = "Telemetry is off";

			string json;
			if (JsonHelper.TrySerialize(pingStatus, out json, false))
			{
				CallbackLogManager.Instance.Info(_source, json);
				Telemetry.EPTelemetry.Instance.PostSplitStringTelemetry(json, TelemetryInformation.ExecutionStatusNew);
			}
		}

		/// <summary>
		/// Replaces the product entry with one for the current action and marks it as having an
		/// exception. That mark lets a later FillProductInfoTelemetry call replace it.
		/// </summary>
		public void FillProductInfoTelemetryWithError(string error)
		{
			SetComment();
			CallbackLogManager.Instance.InfoFormat(_source, "FillProductInfoTelemetryWithError for {0}: {1}", this._product, error);
			var poi = new ProductOperationInfo
			{
				UpdaterEngineStatus = this._status.ToSafeString(),
				Comment = this._comment,
				ErrorMessage = error
			};

			this._telemetryStatus.products[this._product] = BuildProductInfo(poi);
			this._telemetryStatus.products[this._product].WasThereException = true;
		}

		/// <summary>
		/// An entry for the same product and action without an exception is kept, so a second call
		/// does not overwrite it. In every other case a new entry is built.
		/// </summary>
		public void FillProductInfoTelemetry()
		{
			if (_telemetryStatus.products.ContainsKey(_product) &&
				_telemetryStatus.products[_product].ProductOpResults.ContainsKey(_action) &&
				!_telemetryStatus.products[_product].WasThereException)
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "Product operation info already exists for product {0} and action {1}", _product, _action);
				return;
			}

			CallbackLogManager.Instance.InfoFormat(_source, "FillProductInfoTelemetry for {0}", this._product);

			var poi = new ProductOperationInfo
			{
				UpdaterEngineStatus = this._status.ToSafeString(),
				Comment = this._comment,
				ErrorMessage = ""
			};

			this._telemetryStatus.products[this._product] = BuildProductInfo(poi);
		}

		/// <summary>
		/// WAL data is stored under the manager's identifier. A null result adds nothing.
		/// </summary>
		private void UpdateWalResults(ProductInfo pi, WalManagerBase walmgr)
		{
			var walResults = walmgr.FillTelemetryData();
			if (walResults != null)
			{
				pi.WalManager[walmgr.GetWalIdentifier()] = walResults;
			}
		}

		/// <summary>
		/// Each call builds a new ProductInfo, so the stored entry holds only the current action's
		/// result. WAL results are added only for updates.
		/// </summary>
		private ProductInfo BuildProductInfo(ProductOperationInfo poi)
		{
			var pi = new ProductInfo
			{
				ProductDisplayName = _product.GetEnumDescription(),
				FinalDownloadResult = _finalDownloadResult.ToSafeString(),
				CurrentUpdateVersion = _currentUpdateVersion,
				NewUpdateVersion = _newUpdateVersion
			};

			pi.ProductOpResults[_action] = poi;
			if (_action == EngineAction.Update)
			{
				UpdateWalResults(pi, _walManagerDC);
				UpdateWalResults(pi, _walManagerFDT);
			}

			return pi;
		}
		#endregion

		#region Prepare Update
		/// <summary>
		/// The steps run in a fixed order: download or restore the definition, back up, unzip,
		/// build the tasks, check processes, save the reset snapshot, then stop services. A false
		/// return after an up-to-date, empty or busy check means those handlers have already set
		/// the status and telemetry.
		/// </summary>
		public bool PrepareRun()
		{
			_action = EngineAction.Update;
			_status = EngineStatus.PrepareUpgrade;
			_comment = "";
			try
			{
				// A replacement updater output code means this run follows a replacement-updater
				// launch. Its services are restarted first, and a failure code throws into the
				// catch below.
				if (!string.IsNullOrEmpty(_settings.ReplaceUpdaterOutputCode))
				{
					HandleReplaceUpdaterExecution();
				}
				// A reset is skipped for a product that was never updated, or whose stored version
				// is "0", since its reset archives would be absent.
				if (_settings.Reset && !WasProductUpdated())
				{
					CallbackLogManager.Instance.InfoFormat(_source, "Skipping reset for {0} as no update was performed", this._product);
					return false;
				}

				RegistryHelper.SetStatus(EngineStatus.PrepareUpgrade);
				_currentUpdateVersion = RegistryHelper.GetUpdateDefinitionVersion();
				CallbackLogManager.Instance.InfoFormat(_source, "Current version: {0}", string.IsNullOrEmpty(_currentUpdateVersion) ? "VersionNotExist" : _currentUpdateVersion);
				EPNetUpdater.Helper.DirectoryHelper.CleanFolders();
				EPNetUpdater.Helper.DirectoryHelper.CreateFolders();

				if (_settings.Reset)
				{
					if (!DoReset())
					{
						return false;
					}
				}
				else
				{
					if (!DownloadUpdateForProduct())
					{
						return false;
					}
				}
				CreateBackup();
				UnzipUpdateContent();
				_updaterTasks.Init(_relUpdateDefinition);

				if (!CheckProcessDependencies())
				{
					HandleProcessesRunning();
					return false;
				}

				// The reset snapshot reads the backup made above, so it must come after
				// CreateBackup. A reset run does not rewrite the archives it is restoring from.
				if (!_settings.Reset)
				{
					SaveResetFactory();
				}

				ScManager.Instance.Init(_relUpdateDefinition);
				ScManager.Instance.StopRelevantServices();

				return true;
			}
			catch (StopServiceException ex)
			{
				LogExceptionTelemetry("Stop service failed during upgrade preparation.", ex);
				try
				{
					ScManager.Instance.StartRelevantServices();
				}
				catch (StartServiceException exStart)
				{
					LogExceptionTelemetry("Start service failed during upgrade preparation after we did not manage to start it", exStart);
				}
			}
			catch (Exception ex)
			{
				LogExceptionTelemetry("An exception occurred during upgrade preparation.", ex);
			}

			return false;
		}

		/// <summary>
		/// The ABS product uses its own signature downloader. Every other product goes through the
		/// two WAL managers.
		/// </summary>
		private bool DownloadUpdateForProduct()
		{
			if (_product == EPNetUpdater.Config.Constants.Product.ABS)
			{
				return DownloadABSignatures();
			}
			else
			{
				// Download other products via SIC
				return DownloadUpdate();
			}
		}

		/// <summary>
		/// The result starts as Failure, so an exception from the download leaves Failure as the
		/// recorded outcome.
		/// </summary>
		private bool DownloadABSignatures()
		{
			_finalDownloadResult = WalReturnStatus.Failure;
			ABSignatureDownloader abSignatureDownloader = new ABSignatureDownloader();
			abSignatureDownloader.GetRemotePackageMetadata();
			if (abSignatureDownloader.IsUpToDate())
			{
				_finalDownloadResult = WalReturnStatus.UpToDate;
				HandleDefinitionUpToDate();
				return false;
			}

			_newUpdateVersion = abSignatureDownloader.SignatureVersion;
			_relUpdateDefinition = abSignatureDownloader.Download();
			_finalDownloadResult = WalReturnStatus.Success;
			return true;
		}

		/// <summary>
		/// Copies the stored reset definition and archives into the download directory. The version
		/// "0" is then stored after a successful reset, and IsFirstRun and WasProductUpdated treat
		/// that value as not updated.
		/// </summary>
		private bool DoReset()
		{
			if (!File.Exists(ConfigurationManager.Instance.ResetDefinitionFullName))
			{
				throw new Exception(string.Format("Unable to reset factory - unable to find {0} in History directory", ConfigurationManager.Instance.ResetDefinitionFullName));
			}
			string updateDefinitionFileName = Path.Combine(ConfigurationManager.Instance.DownloadDirectory, "UpdateDefinition_Reset.xml");
			File.Copy(ConfigurationManager.Instance.ResetDefinitionFullName, updateDefinitionFileName, true);
			_newUpdateVersion = "0";
			_relUpdateDefinition = XMLHelper.CreateRelUpdateDefinition(updateDefinitionFileName);
			if (XMLHelper.IsEmpty(_relUpdateDefinition))
			{
				HandleDefinitionEmpty();
				return false;
			}
			if (!File.Exists(ConfigurationManager.Instance.ResetUpdaterArchiveFullName))
			{
				throw new Exception(string.Format("Unable to reset factory - unable to find {0} in History directory", "resetUpdater.zip"));
			}
			if (!File.Exists(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName))
			{
				throw new Exception(string.Format("Unable to reset factory - unable to find {0} in History directory", "resetReplaceUpdater.zip"));
			}
			File.Copy(ConfigurationManager.Instance.ResetUpdaterArchiveFullName, Path.Combine(ConfigurationManager.Instance.DownloadDirectory, "resetUpdater.zip"), true);
			File.Copy(ConfigurationManager.Instance.ResetReplaceUpdaterArchiveFullName, Path.Combine(ConfigurationManager.Instance.DownloadDirectory, "resetReplaceUpdater.zip"), true);
			return true;
		}

		/// <summary>
		/// Both managers always run. An FDT success wins, and the download directory moves to the
		/// winning manager's WAL folder so that UnzipUpdateContent reads from it. DC runs second,
		/// so it overwrites _relUpdateDefinition and _newUpdateVersion whenever it gets that far.
		/// </summary>
		private bool DownloadUpdate()
		{
			CallbackLogManager.Instance.Info(_source, "Download updates with FDT library");
			WalReturnStatus statusFDT = DownloadUpdate(_walManagerFDT);
			CallbackLogManager.Instance.Info(_source, "Download updates with HttpClient library");
			WalReturnStatus statusDC = DownloadUpdate(_walManagerDC);
			if (statusFDT == WalReturnStatus.Success)
			{
				_finalDownloadResult = WalReturnStatus.Success;
				ConfigurationManager.Instance.ChangeDownloadDirectory(_walManagerFDT.GetWalDirectory());
				return true;
			}
			else
			{
				if (statusDC == WalReturnStatus.Success)
				{
					_finalDownloadResult = WalReturnStatus.Success;
					ConfigurationManager.Instance.ChangeDownloadDirectory(_walManagerDC.GetWalDirectory());
					return true;
				}
			}

			// With no success, UpToDate from either manager wins, then NothingToDownload, then a
			// status both share. For example, FDT Failure with DC UpToDate gives UpToDate; Failure
			// with NothingToDownload gives NothingToDownload.
			if (statusDC == WalReturnStatus.UpToDate || statusFDT == WalReturnStatus.UpToDate)
			{
				_finalDownloadResult = WalReturnStatus.UpToDate;
				HandleDefinitionUpToDate();
			}
			else if (statusDC == WalReturnStatus.NothingToDownload || statusFDT == WalReturnStatus.NothingToDownload)
			{
				_finalDownloadResult = WalReturnStatus.NothingToDownload;
				HandleDefinitionEmpty();
			}
			else if (statusDC == statusFDT)
			{
				_finalDownloadResult = statusDC;
			}
			else
			{
				_finalDownloadResult = WalReturnStatus.Failure;
			}

			return false;
		}

		/// <summary>
		/// UpToDate and NothingToDownload are normal outcomes and return false without an error
		/// entry. Any other non-success status is recorded as a telemetry error.
		/// </summary>
		private bool HandleDownloadResults(WalReturn ret)
		{
			if (ret.Status == WalReturnStatus.Success)
			{
				return true;
			}
			if (ret.Status != WalReturnStatus.NothingToDownload && ret.Status != WalReturnStatus.UpToDate)
			{
				CallbackLogManager.Instance.InfoFormat(_source, "walManager returned {0}", ret.StatusMessage);
				FillProductInfoTelemetryWithError(ret.StatusMessage);
			}

			return false;
		}

		/// <summary>
		/// Gets the definition, takes the version from its file name, and downloads the content
		/// only when the definition lists archives. Any exception becomes Failure.
		/// </summary>
		private WalReturnStatus DownloadUpdate(WalManagerBase walMgr)
		{
			try
			{
				var ret = GetUpdateDefinition(walMgr, out string updateDefinitionPath);
				if (!HandleDownloadResults(ret))
				{
					// Download fail - skip on download updates
					return ret.Status;
				}

				_newUpdateVersion = GetUpdateDefinitionVersion(updateDefinitionPath);
				CallbackLogManager.Instance.InfoFormat(_source, "New version: {0} is available", _newUpdateVersion);
				_relUpdateDefinition = XMLHelper.CreateRelUpdateDefinition(updateDefinitionPath);
				if (XMLHelper.IsEmpty(_relUpdateDefinition))
				{
					HandleDefinitionEmpty();
					return WalReturnStatus.NothingToDownload;
				}

				ret = walMgr.DownloadUpdateContent(_relUpdateDefinition);
				HandleDownloadResults(ret);

				return ret.Status;
			}
			catch (Exception ex)
			{
				LogExceptionTelemetry("Should never get here!! Exception: ", ex);
				return WalReturnStatus.Failure;
			}
		}

		/// <summary>
		/// Counts as a successful update. The new version is stored when known, and the product
		/// version and status are stored in every case.
		/// </summary>
		private void HandleDefinitionEmpty()
		{
			CallbackLogManager.Instance.Info(_source, "Nothing to download");
			this._comment = "machine nothing to update";
			this._status = EngineStatus.Succeeded;
			CallbackLogManager.Instance.Info(_source, this._comment);

			if (_newUpdateVersion != null)
				RegistryHelper.SetDefinitionVersion(_newUpdateVersion);

			RegistryHelper.SetProductVersion(_settings.ProductVersion);
			RegistryHelper.SetStatus(this._status);

			FillProductInfoTelemetry();
		}

		/// <summary>
		/// Only the status is stored, so the stored definition version stays unchanged.
		/// </summary>
		private void HandleDefinitionUpToDate()
		{
			this._comment = "machine already updated";
			this._status = EngineStatus.Succeeded;
			CallbackLogManager.Instance.InfoFormat(_source, "Current version: {0} is up to date", _currentUpdateVersion);
			RegistryHelper.SetStatus(this._status);
			FillProductInfoTelemetry();
		}

		/// <summary>
		/// Reported as success so that the next run starts a new update instead of rolling back.
		/// Services have not been stopped yet at this point in PrepareRun.
		/// </summary>
		private void HandleProcessesRunning()
		{
			this._comment = "Skipped update due to running process";
			this._status = EngineStatus.Succeeded;
			GeneralSuccessTelemetry(this._comment);
			CallbackLogManager.Instance.Info(_source, this._comment);
			RegistryHelper.SetStatus(this._status);
		}

		private bool WasProductUpdated()
		{
			string updateVersion = RegistryHelper.GetUpdateDefinitionVersion();
			if (String.IsNullOrEmpty(updateVersion) || updateVersion == "0")
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// In reset mode the dependent processes are killed. Otherwise the update goes ahead only
		/// when none of them is running and the machine booted recently.
		/// </summary>
		private bool CheckProcessDependencies()
		{
			if (XMLHelper.HaveProcessDependencies(_relUpdateDefinition))
			{
				IEnumerable<string> runningProcesses = EPNetUpdater.Helper.ProcessHelper.GetRunningProcesses(_relUpdateDefinition);
				if (_settings.Reset)
				{
					runningProcesses.ToList().ForEach(p => ValteTra.Helper.ProcessHelper.KillProcIfRunning(p));
				}
				else
				{
					if (runningProcesses.Count() != 0 || !IsComputerRebooted())
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// updateDefinitionPath is set only when the result is Success; on every other path it stays null.
		/// </summary>
		public WalReturn GetUpdateDefinition(WalManagerBase walMgr, out string updateDefinitionPath)
		{
			// Set first so that the out parameter is assigned on every early return.
			updateDefinitionPath = null;
			var res = walMgr.Init(_product.ToString(), _settings.CertificateKey, _settings.ProductVersion);
			if (res.Status != WalReturnStatus.Success)
			{
				return res;
			}
			// The up-to-date check runs before the definition download, so an up-to-date machine
			// downloads nothing.
			if (walMgr.IsUpToDate(_currentUpdateVersion, _settings.ProductVersion))
			{
				res.Status = WalReturnStatus.UpToDate;
				return res;
			}
			res = walMgr.DownloadUpdateDefinition();
			if (res.Status != WalReturnStatus.Success)
			{
				return res;
			}

			string definitionCabPath = walMgr.GetDefinitionMetadataDownloadPath();
			// The cab must contain an XML file with the cab's base name. "UpdateDefinition_42.cab"
			// must contain "UpdateDefinition_42.xml", which is unpacked into the working directory
			// and later gives version "42".
			string updateDefName = Path.GetFileNameWithoutExtension(definitionCabPath) + ".xml";
			updateDefinitionPath = Path.Combine(ConfigurationManager.Instance.WorkingDirectory, updateDefName);

			if (!CabHelper.Exist(definitionCabPath, updateDefName))
			{
				_status = EngineStatus.Failed;
				return new WalReturn(WalReturnStatus.Failure, "Unable to get update definition, " + updateDefName + " doesn't exist in cab file");
			}
			CabHelper.Unpack(definitionCabPath, ConfigurationManager.Instance.WorkingDirectory);

			return new WalReturn(WalReturnStatus.Success, null);
		}

		/// <summary>
		/// Takes the first digit run after "UpdateDefinition_" in the name, ignoring case.
		/// "c:\w\UpdateDefinition_42.xml" returns "42", and a name without the pattern throws.
		/// </summary>
		public string GetUpdateDefinitionVersion(string fileName)
		{
			Regex regex = new Regex(@"UpdateDefinition_(\d+).xml", RegexOptions.IgnoreCase);
			Match m = regex.Match(fileName);
			if (!m.Success)
			{
				throw new Exception("Bad update definition: unable to find update version");
			}
			string updateVer = m.Groups[1].Value;
			if (String.IsNullOrEmpty(updateVer))
			{
				throw new Exception("Bad update definition: update version is null or empty");
			}

			return updateVer;
		}

		/// <summary>
		/// Each archive is read from the download directory by its Name and extracted into a
		/// working-directory folder named after its SHA1. The download directory must already point
		/// at the chosen WAL folder.
		/// </summary>
		internal void UnzipUpdateContent()
		{
			CallbackLogManager.Instance.Debug(_source, "Unziping update content to working directory");
			foreach (ArchiveXml archive in _relUpdateDefinition.Archives)
			{
				string archiveDestFolder = Path.Combine(ConfigurationManager.Instance.WorkingDirectory, archive.SHA1);
				Directory.CreateDirectory(archiveDestFolder);
				string archiveFileName = Path.Combine(ConfigurationManager.Instance.DownloadDirectory, archive.Name);
				ZipHelper.ExtractArchive(archiveFileName, archiveDestFolder, false);
				CallbackLogManager.Instance.DebugFormat(_source, "unziped from {0} to {1}", archiveFileName, archiveDestFolder);
			}
		}

		/// <summary>
		/// Backs up only the tasks that have a BackupPath. These copies are later read by
		/// AddToResetArchive and by rollback.
		/// </summary>
		internal void CreateBackup()
		{
			CallbackLogManager.Instance.Debug(_source, "Creating backup");
			foreach (FileSystemTask task in _relUpdateDefinition.Archives.SelectMany(archive => archive.Tasks))
			{
				if (!String.IsNullOrEmpty(task.BackupPath))
				{
					task.CreateBackup();
				}
			}
		}
		#endregion

		#region Replace Updater
		/// <summary>
		/// Services are restarted whatever the outcome. A code other than the SUCCESS name,
		/// compared without regard to case, throws. ScManager is cleared only on success.
		/// </summary>
		private void HandleReplaceUpdaterExecution()
		{
			CallbackLogManager.Instance.DebugFormat(_source, "Handeling Replace updater responce {0}", this._settings.ReplaceUpdaterOutputCode.ToLower());

			_relUpdateDefinition = XMLHelper.GetRelUpdateDefinition();

			if (_relUpdateDefinition == null)
			{
				throw new Exception("Relevant XML does't exist in working directory");
			}

			ScManager.Instance.Init(_relUpdateDefinition);
			ScManager.Instance.StartRelevantServices();

			if (_settings.ReplaceUpdaterOutputCode.ToLower() != ErrorCode.SUCCESS.ToString().ToLower())
			{
				throw new Exception("EpNetReplaceUpdater.exe returnd error code: Failed");
			}

			ScManager.Instance.Clear();
		}
		#endregion

		#region Common

		/// <summary>
		/// Returns true when the machine booted less than ten minutes ago (booted 4 minutes ago
		/// gives true, 15 minutes gives false), or when the boot time is unknown.
		/// </summary>
		private bool IsComputerRebooted()
		{
			var lastRebootTime = ComputerInfoHelper.GetLastBootTime();
			if (lastRebootTime.HasValue)
			{
				CallbackLogManager.Instance.DebugFormat(_source, "Computer last start time {0}", lastRebootTime.Value);
				return (DateTime.Now - lastRebootTime.Value < TimeSpan.FromMinutes(10));
			}
			return true;
		}

		#endregion
	}
}
