namespace ReputationProvider.Core
{
    /// <summary>
    /// A request sent as a GET; it has no body, so it adds nothing to IHttpConfiguration.
    /// </summary>
    public interface IHttpConfigurationGet : IHttpConfiguration
    {
    }
}
