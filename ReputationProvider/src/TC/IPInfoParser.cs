/*
 * Turns a TC IP reputation response into a JIPInfoDTO. It reads the reputation values from the
 * first entry of the "response" array, then an optional context with AS data and a location. It
 * shares the path layout of the hash parser but throws instead of returning an unfilled DTO when
 * there is no usable response.
 */
using System;
using System.Net;
using ValteTra.Helper;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using ReputationProvider.Entities.TC;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.TC
{
    /// <summary>
    /// IParser implementation for IP lookups. It has no fields, so calls do not affect each other.
    /// </summary>
    public class IPInfoParser : IParser
    {
        #region IParser Members

        /// <summary>
        /// Unlike the hash parser, this throws on a null object or a non-OK status instead of
        /// returning an empty DTO.
        /// </summary>
        public JRepObject Parse(JRepObject obj)
        {
            // The DTO is built before the null check, so the constructor also receives a null obj
            // before the exception further down.
            JIPInfoDTO ipInfo = new JIPInfoDTO(obj);
            if (obj != null)
            {
                if (obj.StatusCode == HttpStatusCode.OK)
                {
                    ResponseCodeTC responseCode = ResponseCodeTC.NODATA; // should not happenned
                    EnumHelper.TryParse<ResponseCodeTC>(obj.SelectToken("response[0].status.code").ToSafeString(), out responseCode);
                    // As with hashes, only response[0] is used.
                    ipInfo.ResourceName = obj.SelectToken("response[0].resource").ToSafeString();
                    IPClassification ipClassification = obj.SelectToken("response[0].reputation.classification").ToSafeString().GetEnumFromString<IPClassification>();
                    Severity severity = obj.SelectToken("response[0].reputation.severity").ToSafeString().GetEnumFromString<Severity>();
                    Confidence confidence = obj.SelectToken("response[0].reputation.confidence").ToSafeString().GetEnumFromString<Confidence>();
                    double risk = obj.SelectToken("response[0].risk").ToSafeDouble(0);
                    // Unlike the hash parser, the reputation values go in through a constructor,
                    // in the order classification, severity, confidence, risk.
                    ipInfo.ReputationData = new JIPReputationDataDTO(ipClassification, severity, confidence, risk);
                    var context = obj.SelectToken("response[0].context");
                    if ((context != null) && context.HasValues)
                    {
                        // The ASN is stored as a double with a default of 0, so an asn of 64500 is
                        // held as 64500.0.
                        ipInfo.Context = new JIPContextDataDTO()
                        {
                            MalwareFamily = context.SelectToken("malware_family").ToSafeString(),
                            Asn = context.SelectToken("asn").ToSafeDouble(0),
                            AsOwner = context.SelectToken("as_owner").ToSafeString()
                        };

                        // Location is assigned field by field into ipInfo.Context.Location, so
                        // that object must already exist once the context DTO is built.
                        var location = obj.SelectToken("response[0].context.location");
                        // The location is read through an absolute path from obj, which points at
                        // the same token as context.location.
                        if ((location != null) && location.HasValues)
                        {
                            // These keys are camelCase, while dma_code, area_code and metro_code
                            // below use underscores. Each must match the server's spelling
                            // exactly, or the field is read as missing.
                            ipInfo.Context.Location.CountryCode = location.SelectToken("countryCode").ToSafeString();
                            ipInfo.Context.Location.CountryName = location.SelectToken("countryName").ToSafeString();
                            ipInfo.Context.Location.Region = location.SelectToken("region").ToSafeString();
                            ipInfo.Context.Location.City = location.SelectToken("city").ToSafeString();
                            ipInfo.Context.Location.PostalCode = location.SelectToken("postalCode").ToSafeString();
                            ipInfo.Context.Location.Latitude = location.SelectToken("latitude").ToSafeDouble(0);
                            ipInfo.Context.Location.Longitude = location.SelectToken("longitude").ToSafeDouble(0);
                            // Missing numeric location fields become 0, which cannot be told apart
                            // from a real zero.
                            ipInfo.Context.Location.DmaCode = location.SelectToken("dma_code").ToSafeDouble(0);
                            ipInfo.Context.Location.AreaCode = location.SelectToken("area_code").ToSafeDouble(0);
                            ipInfo.Context.Location.MetroCode = location.SelectToken("metro_code").ToSafeDouble(0);
                        }
                    }
                }
                else
                {
                    // The status is turned into a string and parsed back into the enum only to
                    // produce the message text.
                    throw new Exception("HTTP Error Status code: " + obj.StatusCode.ToSafeString().GetEnumFromString<HttpStatusCode>());
                }
            }
            else
            {
                // A null response gets a fixed message, with no status code to report.
                throw new Exception("IPInfoDTO was null object");
            }
            // Reached only on the OK path, because every other branch has thrown.
            return ipInfo;
        }

        #endregion
    }
}
