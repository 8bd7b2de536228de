using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using RemediationCommon;
using RemediationDBLib;
using RemediationServiceContractLib;
using ValteTra.Helper.Log;

namespace RemediationServiceLib.Engine
{
    /// <summary>
    /// Starts the service's parts: logging, the settings policy, the database and folders, the WCF
    /// host, and the requests that a stop cut off.
    /// </summary>
    public class Engine
    {
        private static readonly Type _source = typeof(Engine);

        public static readonly Engine Instance = new Engine();

        private ServiceHost _host;

        private Engine()
        {
        }

        public void Start()
        {
            try
            {
                var settings = SettingsPolicyProvider.Instance.SettingsPolicies.Settings;
                if (!Loghelper.HasInstance())
                {
                    Loghelper.CreateInstance(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings.LogConfigurationFile));
                }
                CallbackLogManager logManager = CallbackLogManager.Instance;
                logManager += Loghelper.Instance;
                _source.InfoFormat("Starting the remediation service");

                SettingsPolicyProvider.Instance.StartFetchPolicy();

                Directory.CreateDirectory(PathProvider.DataFolder);
                Directory.CreateDirectory(PathProvider.QuarantineFolder);
                Directory.CreateDirectory(PathProvider.WorkingFolder);
                RemediationDB.Initialize(PathProvider.DataFolder, PathProvider.WorkingFolder, PathProvider.CorruptedBackupFolder);
                RemediationDB.ConfigureDB();

                _host = new ServiceHost(typeof(RemediationService));
                _host.AddServiceEndpoint(typeof(IRemediationService), RemediationServiceContract.CreateBinding(), RemediationServiceContract.RemediationServiceUri);
                // Mono accepts no more channels than the lesser of these two (default 10 and 16), and every client
                // holds two (its subscription and its proxy): a sixth client's channel would never open. Both take
                // .NET 4's default number of sessions.
                int sessions = 100 * Environment.ProcessorCount;
                _host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = sessions, MaxConcurrentCalls = sessions });
                _host.Open();
                // Mono's ServiceHost.Open leaves an ambient transaction on this thread; SQLite connections opened here
                // would enlist in it and hold their locks for good.
                System.Transactions.Transaction.Current = null;
                _source.InfoFormat("Listening on {0}", RemediationServiceContract.RemediationServiceUri);

                ResumeUnfinishedRequests();
            }
            catch (Exception ex)
            {
                _source.Error("The remediation service failed to start", ex);
                throw;
            }
        }

        public void Shutdown()
        {
            _source.InfoFormat("Shutting down the remediation service");
            if (_host != null)
            {
                try
                {
                    _host.Close();
                }
                catch (Exception)
                {
                    _host.Abort();
                }
                _host = null;
            }
        }

        private static void ResumeUnfinishedRequests()
        {
            foreach (var request in RemediationDB.GetUnfinishedRequests())
            {
                _source.InfoFormat("Resuming the unfinished request {0} ({1})", request.Id, request.Type);
                try
                {
                    using (RequestHandlerBase handler = CreateHandler(request))
                    {
                        if (handler != null)
                        {
                            handler.ProcessRequest();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _source.Error(string.Format("The unfinished request {0} failed", request.Id), ex);
                }
            }
        }

        private static RequestHandlerBase CreateHandler(RemediationDBLib.Request request)
        {
            switch (request.Type)
            {
                case RequestType.Quarantine:
                    return new QuarantineHandler(request.Id);
                case RequestType.Restore:
                    return new RestoreHandler(request.Id);
                default:
                    return null;
            }
        }
    }
}
