/*
 * Carries one provider's outcome for a reputation lookup: the provider type, an HTTP status code
 * and its description. It serializes as an element named Diagnostic with no XML namespace.
 */
using System.Net;
using System.Runtime.Serialization;
using ReputationProvider.Entities.Core.Enum;

namespace FR.Entities.Core
{
    [DataContract(Name="Diagnostic", Namespace="")]
    public class ReputationDiagnosticDTO
    {
        [DataMember]
        public ReputationProviderType Provider { get; set; }

        [DataMember]
        public string StatusDescription { get; set; }

        [DataMember]
        public HttpStatusCode StatusCode { get; set; }

        public ReputationDiagnosticDTO(ReputationProviderType provider, string statusDescription, HttpStatusCode statusCode)
        {
            this.Provider = provider;
            this.StatusDescription = statusDescription;
            this.StatusCode = statusCode;
        }
    }
}
