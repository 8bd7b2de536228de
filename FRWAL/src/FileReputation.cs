/*
 * Looks up the reputation of a file hash by asking every hash-info provider found in the provider
 * assembly, and returns either a computed DTO or the merged raw JSON. A static Autofac container,
 * built once when the type is first used, supplies the providers. GetHashInfos opens a lifetime
 * scope per call, asks each selected provider until its reply no longer requests a retry, and
 * collects the final replies. GetFileReputation passes the TC reply to Calculator, with the
 * diagnostics flag read from configuration. GetFileReputationRaw merges the replies from the
 * default providers into one JSON object.
 */
using Autofac;
using FR.Entities.DTOs;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using System.Collections.Generic;
using Entities.Context;
using ValteTra.Helper;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace FR.WAL
{
    public static class FileReputation
    {
        static IContainer _container;
        static FileReputation()
        {
            var builder = new ContainerBuilder();
            // Every type in the assembly that defines IProvider is registered under all the
            // interfaces it implements, so resolving an IEnumerable of an interface yields all of
            // its implementations.
            builder.RegisterAssemblyTypes(typeof(IProvider).Assembly).AsImplementedInterfaces();
            _container = builder.Build();
        }

        /// <summary>
        /// Queries every hash provider whose type is set in providerTypes, by default TC and WF, and returns
        /// one final reply per matching provider.
        /// </summary>
        internal static IEnumerable<JRepObject> GetHashInfos(string hash, ReputationContext context = null, ReputationProviderType providerTypes = ReputationProviderType.TC | ReputationProviderType.WF)
        {
            var objs = new List<JRepObject>();

            using (var scope = _container.BeginLifetimeScope())
            {
                IEnumerable<IHashInfoProvider> providers = scope.Resolve<IEnumerable<IHashInfoProvider>>();
                foreach (var provider in providers)
                {
                    // HasFlag tests the provider's type against the mask. For example, a mask of
                    // TC alone skips a WF provider entirely.
                    if (providerTypes.HasFlag(provider.Provider))
                    {
                        JRepObject jobj;
                        do
                        {
                            // A reply flagged Retry is thrown away and the same provider is called
                            // again. Only the first reply without the flag is kept, giving one
                            // entry per selected provider.
                            jobj = provider.GetHashInfo(hash, null, context);
                            if (!jobj.Retry) 
                                objs.Add(jobj);
                        } while (jobj.Retry);
                    }
                }
            }

            return objs;
        }

        public static FileReputationInfoDTO GetFileReputation(string hash, ReputationContext context = null)
        {
            // The IsDiagnostics setting comes from the configuration file found for the calling
            // assembly's directory, not for this library's own directory.
            var callingDir = AssemblyHelper.GetCallingAssemblyPath();
            var configHelper = new ConfigurationManagerHelper(ConfigurationManagerHelper.GetConfigurationFile(callingDir));
            var objs = GetHashInfos(hash, context, ReputationProviderType.TC);
            return Calculator.CalculateReputation(hash, objs, configHelper.GetAppSetting<bool>("IsDiagnostics"));
        }

        public static string GetFileReputationRaw(string hash)
        {            
            // Starts from an empty JRepObject, held as a JContainer, and folds each provider reply
            // into it with JsonHelper.Merge, in the order the providers were resolved.
            JContainer resObj = new JRepObject();
            foreach (var obj in GetHashInfos(hash))
            {
                JsonHelper.Merge(resObj, obj);
            }
            // Formatting.None writes the merged JSON on a single line with no indentation.
            return resObj.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
