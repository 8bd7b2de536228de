using ValteTra.Core;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;

namespace ReputationProvider
{
    /// <summary>
    /// Base implementation class for a provider
    /// This class handles the declaration of
    /// data fetcher, parser, and configuration
    /// to avoid code duplication
    /// </summary>
    /// <typeparam name="Configuration">Configuration needed to access the reputation provider</typeparam>
    /// <typeparam name="Parser">Parser of the data returned by the reputation provider</typeparam>
    /// <typeparam name="DataFetcher">Dataf fetch used to access the reputation provider</typeparam>
    public abstract partial class ProviderBase<Configuration, Parser, DataFetcher> : IProvider
        where Configuration : IHttpConfiguration, new()
        where Parser : IParser, new()
        where DataFetcher : DataFetcherBase, new()
    {
        /// <summary>
        /// Parser to handle answer from provider
        /// </summary>
        private Parser _parser;

        /// <summary>
        /// DataFetcher to use to make the request to the provider
        /// </summary>
        private DataFetcher _dataFetcher;

        /// <summary>
        /// Configuration used to make the request to the provider
        /// </summary>
        private Configuration _configuration;

        /// <summary>
        /// Reports the provider type from the configuration built in the constructor, so a derived
        /// provider names its source only through its Configuration type.
        /// </summary>
        ReputationProviderType IProvider.Provider
        {
            get { return _configuration.Provider; }
        }

        /// <summary>
        /// Initializes a new instance of the ProviderBase class
        /// with default parser, default data fetchere and
        /// default configuration
        /// </summary>
        public ProviderBase()
        {
            // All three parts come from the parameterless constructors required by the new()
            // constraints, so each provider instance owns its own parser, fetcher and
            // configuration.
            _parser = new Parser();
            // Building a DataFetcher may reset shared state, such as the token retry counter in
            // the TC fetcher.
            _dataFetcher = new DataFetcher();
            _configuration = new Configuration();
        }
    }
}
