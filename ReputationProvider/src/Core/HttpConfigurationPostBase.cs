/*
 * Adds a request body to the shared configuration for POST fetches. Data only exposes the
 * protected _data field, which stays null until a derived class assigns it.
 */
namespace ReputationProvider.Core
{
    public abstract class HttpConfigurationPostBase : HttpConfigurationBase, IHttpConfigurationPost
    {
        #region Fields

        protected string _data;

        #endregion

        #region Constructors and Destructors

        public HttpConfigurationPostBase()
        {
        }

        public HttpConfigurationPostBase(string resource)
            : base(resource)
        {
        }

        #endregion

        #region IHttpConfigurationPost Members

        public string Data { get { return _data; } }

        #endregion
    }
}
