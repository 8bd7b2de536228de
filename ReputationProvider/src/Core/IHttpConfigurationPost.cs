/*
 * Adds the POST body that DataFetcherBase sends and records on failures.
 */
namespace ReputationProvider.Core
{
    public interface IHttpConfigurationPost : IHttpConfiguration
    {
        string Data { get; }
    }
}
