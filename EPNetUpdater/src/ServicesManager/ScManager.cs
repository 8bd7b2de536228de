/*
 * Singleton that works out which services an update must restart or reload and carries out those
 * actions. Init gathers the service entries from the update's archive tasks and registries, keeps
 * the strongest action per name, then splits names into ServicesToRestart, whose blade bits are
 * summed into a mask, and ServicesToReload, for which a reload message is built.
 * StopRelevantServices publishes that mask with a timestamp before stopping, and
 * StartRelevantServices resets it to 0. SendMsg stamps the ID that GetMsg matches, so it must run
 * before WaitForMsg; Clear resets state so Init can run again.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPNetUpdater.Config;
using EPNetUpdater.Entities;
using EPNetUpdater.Helper;
using ValteTra.Helper.Log;
using ValteTra.Helper.Service;

#endregion

namespace EPNetUpdater.ServicesManager
{
    public class ScManager
    {
        private static readonly ScManager _instance = new ScManager();

        private static Type _source = typeof(ScManager);

        #region Members

        /// <summary>
        /// Service name to the strongest action seen across all entries of the update; filled by
        /// CalcServiceAction and split up by FillServicesAction.
        /// </summary>
        private Dictionary<string, ServiceActionXml> _servicesAction = new Dictionary<string, ServiceActionXml>();

        private bool _initialized;

        /// <summary>
        /// Services that are stopped and later started; names that
        /// ExtendedServiceController.GetService cannot resolve never get in.
        /// </summary>
        public ExtendedServiceControllerCollection ServicesToRestart = new ExtendedServiceControllerCollection();

        public ExtendedServiceControllerCollection ServicesToReload = new ExtendedServiceControllerCollection();

        /// <summary>
        /// Sum of the BladeMask values of the restart services; a service with no BladeMask entry
        /// adds 0.
        /// </summary>
        private int _bladesMask;

        /// <summary>
        /// Built in Init only when some service needs a reload; SendMsg overwrites its ID each time
        /// it sends.
        /// </summary>
        private MessageXML _reloadMsg;

        public static ScManager Instance
        {
            get { return _instance; }
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Runs once until Clear resets _initialized; a second call with a different update is
        /// ignored and keeps the first update's services.
        /// </summary>
        public void Init(UpdateXml update)
        {
            // Returning here keeps the lists from being filled twice; _initialized is set before
            // any work, so it stays true even if FillServicesAction throws.
            if (_initialized)
                return;
            _initialized = true;

            CallbackLogManager.Instance.Debug(_source, $"Services manager Init");
            update.Archives.ForEach(archive =>
            {
                archive.Tasks.ForEach(fileTask =>
                {
                    CalcServiceAction(fileTask.Services);
                });
            });
            update.Registries.ForEach(registry =>
            {
                CalcServiceAction(registry.Services);
            });

            // Runs after every entry has been merged, so each service lands in at most one list
            // with its final action.
            FillServicesAction();
            if (ServicesToReload.Count != 0)
            {
                _reloadMsg = XMLHelper.CreateMsg(update, ServicesToReload.Select(service => service.ServiceName));
            }
        }

        public void Clear()
        {
            CallbackLogManager.Instance.Debug(_source, $"Clear services to restart/reload");
            _bladesMask = 0;
            _initialized = false;
            _servicesAction.Clear();
            ServicesToRestart.Clear();
            ServicesToReload.Clear();
        }

        public void StartRelevantServices()
        {
            try
            {
                // Returning inside try still runs finally, so the registry mask is reset even when
                // nothing was restarted.
                if (ServicesToRestart.Count == 0)
                    return;

                CallbackLogManager.Instance.Info(_source, $"Starting services");
                // Services start concurrently; a failure in any of them comes out of
                // Parallel.ForEach as an AggregateException, and finally still runs.
                Parallel.ForEach(ServicesToRestart, service =>
                {
                    service.StartService(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2));
                });
            }
            finally
            {
                // Value has the form mask:seconds since the Unix epoch taken from UtcNow, with the
                // mask part 0 here; at 100 seconds past the epoch it writes 0:100.
                RegistryHelper.SetBladeMask($"0:{Convert.ToUInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds)}");
            }
        }

        public void StopRelevantServices()
        {
            try
            {
                if (ServicesToRestart.Count == 0)
                    return;
                CallbackLogManager.Instance.Info(_source, $"Stopping services");
                // Written before anything stops; e.g. blade bits 1 and 4 at 100 seconds past the
                // epoch give 5:100.
                RegistryHelper.SetBladeMask(Convert.ToString(_bladesMask) + ":" + Convert.ToUInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds));
                // giving UI to get syc (wait for tickle interval)
                TimeSpan sleepTime = TimeSpan.FromSeconds(6);
                CallbackLogManager.Instance.DebugFormat(_source, "Wait for UI Syc during {0}s", sleepTime.TotalSeconds);
                Thread.Sleep(sleepTime);
                Parallel.ForEach(ServicesToRestart, service =>
                {
                    service.StopService((int)StopReasonMajors.EM_MJR_UPDATES,
                        TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10), true);
                    
                });
                CallbackLogManager.Instance.Info(_source, $"All services stopped");
            }
            catch (StopServiceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Parallel.ForEach wraps per-service failures in AggregateException, so even a
                // StopServiceException from one service lands here and is wrapped again, keeping
                // the original as inner exception.
                throw new StopServiceException(
                    $"an unexpected exception occurred when stopping relevant services - exception={ex.Message}", ex);
            }
        }

        public bool SendMsg()
        {
            try
            {
                if (ServicesToReload.Count == 0)
                    return true;
                CallbackLogManager.Instance.Debug(_source, $"Send message");
                // The ID is whole seconds since the Unix epoch in UTC, so two sends within the
                // same second carry the same ID.
                _reloadMsg.ID = Convert.ToUInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds).ToString();
                // Old reply values for these services are cleared before the message goes out;
                // GetMsg treats an empty value as no response.
                RegistryHelper.ClearServiceMsg(ServicesToReload.Select(src => src.ServiceName));
                RegistryHelper.SendUpdaterMsg(_reloadMsg.ToString());
                return true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source,
                    "Exception occurred during sending service message: {0}", ex.ToString());
                return false;
            }
        }

        public bool WaitForMsg()
        {
            try
            {
                if (ServicesToReload.Count == 0)
                    return true;
                // When services were restarted there is no wait here; either way replies are read
                // once, with no polling or retry.
                if (ServicesToRestart.Count == 0) // if we didn't stop services we need to wait
                {
                    CallbackLogManager.Instance.Debug(_source,
                                                      $"Wait for services to reload configuration files");
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
                if (GetMsg())
                {
                    CallbackLogManager.Instance.Info(_source,
                                                     $"All services succeeded to reload configuration files");
                    return true;
                }
                CallbackLogManager.Instance.Error(_source,
                                                  $"Services filed to reload configuration files");
                return false;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source,
                    "Exception occurred during waiting for services response: {0}", ex.ToString());
                return false;
            }
        }
        #endregion

        #region private functions

        private void FillServicesAction()
        {
            CallbackLogManager.Instance.Debug(_source, $"Setting services action");
            foreach (var pair in _servicesAction)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "{0} action: {1}",pair.Key, pair.Value.ToString());
                string serviceName;
                // Every service named in the update must have a ServiceToProcess entry; the first
                // one missing throws, leaving later services unsorted and Init already marked
                // done.
                if (!Config.ConfigurationManager.Instance.ServiceToProcess.TryGetValue(pair.Key, out serviceName))
                {
                    throw new Exception(String.Format("SetServicesAction, {0} not found, check update definition file", pair.Key));
                }
                if (pair.Value == ServiceActionXml.Restart)
                {
                    int bladeBit = 0;
                    // TryGetValue leaves bladeBit at 0 when the service has no blade entry, so it
                    // adds nothing to the mask.
                    Config.ConfigurationManager.Instance.BladeMask.TryGetValue(pair.Key, out bladeBit);
                   _bladesMask +=  bladeBit;
                    // Goes through the name overload, which drops the service if it cannot be
                    // resolved, although its blade bit was already added.
                    ServicesToRestart.Add(pair.Key);
                }
                else if (pair.Value == ServiceActionXml.Reload)
                {
                    ServicesToReload.Add(pair.Key);
                }
            }
        }

        /// <summary>
        /// When a service appears in several entries the action with the greater enum value wins,
        /// so precedence follows the numeric order of ServiceActionXml.
        /// </summary>
        private void CalcServiceAction(List<ServiceXml> services)
        {
            foreach (ServiceXml originalService in services)
            {
                // May change originalService in place, so the entry inside the update is altered
                // too.
                ServiceXml service = GetServiceActionByIgnoreFlag(originalService);
                if (!_servicesAction.ContainsKey(service.Name))
                {
                    _servicesAction[service.Name] = service.ServiceAction;
                }
                else
                {
                    ServiceActionXml serviceAction = _servicesAction[service.Name];
                    if (service.ServiceAction > serviceAction)
                    {
                        _servicesAction[service.Name] = service.ServiceAction;
                    }
                }
            }
        }

        /// <summary>
        /// Downgrades Restart to Reload when IgnoreRestart reads true in any letter case: Restart
        /// with "True" becomes Reload, while "yes" or an empty value leaves Restart.
        /// </summary>
        private ServiceXml GetServiceActionByIgnoreFlag(ServiceXml originalService)
        {
            try
            {
                if (originalService.ServiceAction != ServiceActionXml.Restart) return originalService;
                if (string.IsNullOrEmpty(originalService.IgnoreRestart)) return originalService;
                if (originalService.IgnoreRestart.ToLowerInvariant() != true.ToString().ToLowerInvariant())
                    return originalService;

                originalService.ServiceAction = ServiceActionXml.Reload;
                CallbackLogManager.Instance.InfoFormat(_source, "Overwrite service: {0} action to: {1}",
                    originalService.Name, originalService.ServiceAction.ToString());
            }
            catch (Exception ex)
            {
                // Errors are logged and the object is returned as it stands, so one bad entry does
                // not stop Init.
                CallbackLogManager.Instance.ErrorFormat(_source,
                    "Exception occurred during GetServiceActionByIgnoreFlag, err: {0}", ex.ToString());
            }
            return originalService;
        }

        /// <summary>
        /// Each reply should look like ID_status; with ID 42, "42_ok" counts as success,
        /// "42_failed" returns false, and "41_ok" or "42" only produce a warning.
        /// </summary>
        private bool GetMsg()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "Handlling services messages");
            var serviceMsg = RegistryHelper.GetServiceMsg(ServicesToReload.Select(src => src.ServiceName));
            foreach (var pair in serviceMsg)
            {
                string service = pair.Key;
                string value = pair.Value;

                // A missing reply is only a warning, so services that never answer do not make the
                // result false.
                if (string.IsNullOrEmpty(value))
                {
                    CallbackLogManager.Instance.WarnFormat(_source,
                                                           "No response {0}", service);
                    continue;
                }
                CallbackLogManager.Instance.DebugFormat(_source,
                                                        "{0} notify {1}",
                                                        service, value);
                string[] tokens = value.Split('_');
                if (tokens.Length != 2)
                {
                    CallbackLogManager.Instance.WarnFormat(_source,
                                                           "Wrong message tokens lenght {0}", tokens.Length);
                    continue;
                }

                string idValue = tokens[0];
                string replyStatus = tokens[1];
                if (_reloadMsg.ID.ToLower() != idValue.ToLower()) // we just want to use same ID (because the same Registry values)
                {
                    CallbackLogManager.Instance.WarnFormat(_source,
                                                           "Wrong response ID {0}", idValue);
                    continue;
                }
                if (replyStatus.ToLower() == "failed")
                {
                    CallbackLogManager.Instance.ErrorFormat(_source,
                                                            "{0} failed to reload", service);
                    // Returns at the first failed reply; replies not yet read are never examined.
                    return false;
                }
                
                CallbackLogManager.Instance.InfoFormat(_source,
                                                       "{0} succeed to reload", service);
            }
            return true;
        }

        #endregion
    }
    /// <summary>
    /// List of service controllers whose string overload resolves names through GetService and
    /// skips any that come back null.
    /// </summary>
    public class ExtendedServiceControllerCollection : List<ExtendedServiceController>
    {
        public void Add(string serviceName)
        {
            ExtendedServiceController service = ExtendedServiceController.GetService(serviceName);
            if (service != null)
                Add(service);
        }
    }


}
