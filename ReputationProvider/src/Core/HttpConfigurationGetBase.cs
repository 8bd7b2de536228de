/*
 * Concrete GET configuration that adds no members, so the cast to IHttpConfigurationGet in
 * DataFetcherBase succeeds.
 */
namespace ReputationProvider.Core
{
    public class HttpConfigurationGetBase : HttpConfigurationBase, IHttpConfigurationGet
    {
        public HttpConfigurationGetBase()
        {
        }

        public HttpConfigurationGetBase(string resource)
            : base(resource)
        {
        }
    }
}
