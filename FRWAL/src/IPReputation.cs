/*
 * Looks up the reputation of an IP address through the first IP-info provider that Autofac
 * resolves from the provider assembly. GetIPInfo repeats the call while the reply asks for a retry
 * and returns the final reply. GetIPReputation passes that reply to
 * Calculator.CalculateIPReputation together with the IsDiagnostics setting. The container is built
 * once in the static constructor.
 */
using Autofac;
using FR.Entities.DTOs;
using ReputationProvider.Core;
using System.Collections.Generic;
using System.Linq;
using Entities.Context;
using ValteTra.Helper;
using ReputationProvider.Entities.Core;

namespace FR.WAL
{
    public class IPReputation
    {
        static IContainer _container;
        static IPReputation()
        {
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyTypes(typeof(IProvider).Assembly).AsImplementedInterfaces();
            _container = builder.Build();
        }

        internal static JRepObject GetIPInfo(string ip, int? timeout)
        {
            using (var scope = _container.BeginLifetimeScope())
            {                
                // Only the first resolved IIPInfoProvider is consulted, even when several are
                // registered.
                var provider = scope.Resolve<IEnumerable<IIPInfoProvider>>().FirstOrDefault();
                JRepObject jobj;

                do
                {
                    // The same IP address and timeout are sent again on every retry, and only the
                    // last reply is returned.
                    jobj = provider.GetIPInfo(ip, timeout);
                } while (jobj.Retry);

                return jobj;
            }
        }

        public static IPReputationInfoDTO GetIPReputation(string ip, int? timeout)
        {
            var callingDir = AssemblyHelper.GetCallingAssemblyPath();
            var configHelper = new ConfigurationManagerHelper(ConfigurationManagerHelper.GetConfigurationFile(callingDir));

            return Calculator.CalculateIPReputation(ip, GetIPInfo(ip, timeout), configHelper.GetAppSetting<bool>("IsDiagnostics"));
        }
    }
}
