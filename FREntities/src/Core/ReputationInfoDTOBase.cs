/*
 * Holds what reputation results for a resource share: the resource string, a response code and a
 * diagnostics list that is visible only while IsDiagnostics is set. GetResponseCode turns the HTTP
 * statuses of several providers into one response code. Assign copies all of these values from
 * another instance.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using FR.Entities.DTOs;

namespace FR.Entities.Core
{
    [DataContract(Namespace = "")]
    [XmlInclude(typeof(FileReputationInfoDTO))]
    public abstract class ReputationInfoDTOBase
    {
        /// <summary>
        /// This field has no DataMember attribute, so it is not part of the data contract and is
        /// false after data contract deserialization. While it is false, Diagnostics reads as null.
        /// </summary>
        public bool IsDiagnostics;
        private List<ReputationDiagnosticDTO> _Diagnostics;

        public ReputationInfoDTOBase()
        {        
        }

        public ReputationInfoDTOBase(string resource)
        {
            Resource = resource;
        }
        
        [DataMember(Order = 1)]
        public string Resource { get; set; }

        [DataMember]
        public ReputationProvider.Entities.Core.ResponseCode ResponseCode { get; set; }

        /// <summary>
        /// The getter returns null when IsDiagnostics is false, so EmitDefaultValue=false drops the
        /// element. Otherwise it creates an empty list on first read. Diagnostics shares Order 1
        /// with Resource, and ties are written alphabetically, so Diagnostics is written before
        /// Resource.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public List<ReputationDiagnosticDTO> Diagnostics
        {
			get
			{
                if (!IsDiagnostics)
                    return null;

                if (this._Diagnostics == null)
                    this._Diagnostics = new List<ReputationDiagnosticDTO>();

                return this._Diagnostics;
	        }
            set
            {
                this._Diagnostics = value;
            }
        }

        /// <summary>
        /// Picks one response code from several provider status codes in priority order: any OK
        /// gives Present, else any NoContent gives NotPresent, else any NotFound gives TemporaryError,
        /// else NotProcessed. An empty sequence gives NotProcessed; e.g. NotFound then NoContent gives
        /// NotPresent.
        /// </summary>
        public ReputationProvider.Entities.Core.ResponseCode GetResponseCode(IEnumerable<HttpStatusCode> status)
        {
            var isOk = false;
            var isNoContent = false;
            var isNotFound = false;

            foreach (var item in status)
            {
                if (item == HttpStatusCode.OK)
                {
                    isOk = true;
                    // The loop stops at the first OK, since nothing outranks Present. Statuses
                    // other than OK, NoContent and NotFound are ignored, so InternalServerError
                    // alone gives NotProcessed.
                    break;
                }
                else if (item == HttpStatusCode.NoContent)
                {
                    isNoContent = true;
                }
                else if (item == HttpStatusCode.NotFound)
                {
                    isNotFound = true;
                }
            }
            if (isOk == true)
            {
                return ReputationProvider.Entities.Core.ResponseCode.Present;
            }
            else if (isNoContent == true)
            {
                return ReputationProvider.Entities.Core.ResponseCode.NotPresent;
            }
            else if (isNotFound == true)
            {
                return ReputationProvider.Entities.Core.ResponseCode.TemporaryError;
            }
            return ReputationProvider.Entities.Core.ResponseCode.NotProcessed;
        }

        public virtual void Assign(ReputationInfoDTOBase other)
        {
            this.Resource = other.Resource;
            this.ResponseCode = other.ResponseCode;
            this.IsDiagnostics = other.IsDiagnostics;
            // This reads through the other object's getter, so it gets null when
            // other.IsDiagnostics is false. Otherwise both objects then hold the same list
            // instance.
            this.Diagnostics = other.Diagnostics;
        }
    }
}
