/*
 * Looks up the reputation of a URL in the same way as the IP lookup. The first URL-info provider
 * from the Autofac container is called with the URL, the timeout and the optional context, again
 * and again while the reply is flagged Retry. GetURLReputation then passes the final reply to
 * Calculator.CalculateURLReputation, with IsDiagnostics read from the configuration file of the
 * calling assembly's directory.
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
    public class URLReputation
    {
        static IContainer _container;
        static URLReputation()
        {
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyTypes(typeof(IProvider).Assembly).AsImplementedInterfaces();
            _container = builder.Build();
        }

        internal static JRepObject GetURLInfo(string url, int? timeout, ReputationContext context)
        {
            using (var scope = _container.BeginLifetimeScope())
            {
                // Only the first resolved IURLInfoProvider is used, and it is resolved within a
                // scope that is disposed when the method returns.
                var provider = scope.Resolve<IEnumerable<IURLInfoProvider>>().FirstOrDefault();
                JRepObject jobj;
                do
                {
                    // Every retry sends the same URL, timeout and context again, and the loop ends
                    // only on a reply whose Retry is false.
                    jobj = provider.GetURLInfo(url, timeout, context);
                } while (jobj.Retry);

                return jobj;
            }
        }

        public static URLReputationInfoDTO GetURLReputation(string url, int? timeout, ReputationContext context)
        {
            var callingDir = AssemblyHelper.GetCallingAssemblyPath();
            var configHelper = new ConfigurationManagerHelper(ConfigurationManagerHelper.GetConfigurationFile(callingDir));

            return Calculator.CalculateURLReputation(url, GetURLInfo(url, timeout, context), configHelper.GetAppSetting<bool>("IsDiagnostics"));
        }
    }
}
