/*
 * Sends telemetry as XML to an HTTP endpoint and turns the outcome into a TelemetryResult. The
 * static constructor picks the endpoint once, from the registry or a built-in default.
 * PostTelemetry serializes a TelemetryRequest, which also truncates its long fields, and hands the
 * XML to PostTelemetryString. PostTelemetryString posts the XML synchronously and passes the reply
 * body to HandleResponse, which deserializes it into TelemetryResponse. Exceptions from
 * serializing or posting are caught and turned into failure codes, so callers decide from the
 * result alone whether to keep a request.
 */
using ValteTra.Core;
using ValteTra.Helper;
using ValteTra.Helper.FailureHandling;
using ValteTra.Helper.Log;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Web;

namespace Telemetry.Core
{
    public class EPTelemetryAPI
    {
        /// <summary>
        /// The endpoint is read once per process. If the value is missing or not a well-formed
        /// absolute URI, the built-in default is used; so it is when the registry cannot be read.
        /// </summary>
        static EPTelemetryAPI()
        {
            // The type initializer runs before any static member is used, so TLS is configured
            // before the first post.
            TLSHelper.SetTlsMode();
            // Starting from an empty string gives the finally block a value to check even when the
            // registry read throws; a non-string registry value becomes null through the as cast.
            var url = "";
            try
            {
                url = RegistryHelper.GetValueByPath(
                RegistryHelper.OpenKey_Software_x86(writable: false), @"CheckPointRW\Endpoint Security\Telemetry", "URL") as string;
            }
            catch (Exception ex)
            {
                logger.Error(source, ex);
            }
            finally
            {
                // The finally block runs whether the read succeeded or threw, so an unusable value
                // is always replaced; for example, a value without a scheme is not an absolute URI
                // and falls back to the default.
                if (url.IsNullOrWhiteSpace() || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    url = "https://gwevents.example/gwstats/services/antimalware/1_0_0/log";
                }
            }
            // By this point url has either passed the absolute well-formedness check or is the
            // default.
            RequestUri = new Uri(url);
        }
        /// <summary>
        /// Static field initializers run before the static constructor body, so logger and source
        /// are already set when its catch block logs.
        /// </summary>
        internal static readonly ILog logger = CallbackLogManager.Instance;
        internal static readonly Type source = typeof(EPTelemetryAPI);

        /// <summary>
        /// Set only by the static constructor and read by every post.
        /// </summary>
        private static Uri RequestUri { get; set; }
        private const string contentType = "application/xml";

        /// <summary>
        /// Every post sends this one shared header list.
        /// </summary>
        private static List<KeyValuePair<string, string>> headers =
            new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("User-Agent", "SandblastAgent")};

        /// <summary>
        /// NetIoFailure is returned only for HttpException or for an AggregateException holding
        /// HttpRequestException or WebException; callers persist only that result. Other errors
        /// become OtherFailure and are not stored.
        /// </summary>
        public static TelemetryResult PostTelemetryString(string xml)
        {
            try
            {
                bool timeout;
                // Posts the XML as UTF-8 with the application/xml content type and the shared
                // header, then blocks until the reply body has been read as a string.
                var response = HTTPHelperV40.ReadAsStringSync(
                        HTTPHelperV40.PostSync(RequestUri, xml, out timeout, null, null, headers, requestContentType: contentType, encoding: Encoding.UTF8)
                        .Content);
                bool postSuccess = HandleResponse(response, xml);
                // A reply that arrives but is not accepted maps to ServerReject, which is not kept
                // for retry.
                return postSuccess ? TelemetryResult.Success : TelemetryResult.ServerReject;
            }
            catch (HttpException httpEx)
            {
                logger.Error(source, httpEx);
                return TelemetryResult.NetIoFailure;
            }
            catch (AggregateException exception)
            {
                // Only network-level inner exceptions count as NetIoFailure; any other aggregate
                // is returned as OtherFailure without being logged.
                if (exception.CheckIfAggregatedExceptionContains(typeof(HttpRequestException), typeof(WebException)))
                {
                    logger.Error(source, exception);
                    return TelemetryResult.NetIoFailure;
                }
                return TelemetryResult.OtherFailure;
            }
            catch (Exception e)
            {
                // The request XML is logged with the error so that the failed payload can be seen.
                logger.Error(source, xml, e);
                return TelemetryResult.OtherFailure;
            }
        }

        public static TelemetryResult PostTelemetry(TelemetryRequest req)
        {
            try
            {
                // Serialization runs here, so a SerializationException thrown by ToString maps to
                // SerializationFailure and is never posted.
                var xml = req.ToString();
                return PostTelemetryString(xml);
            }
            catch (SerializationException se)
            {
                logger.Error(source, se);
                return TelemetryResult.SerializationFailure;
            }
            catch (Exception ex)
            {
                logger.Error(source, ex);
                return TelemetryResult.OtherFailure;
            }
        }

        /// <summary>
        /// Anything other than status exactly "SUCCESS", including unreadable XML, counts as a
        /// server reject.
        /// </summary>
        private static bool HandleResponse(string responseXml, string requestXml)
        {
            TelemetryResponse response = null;
            try
            {
                // A reply that is not a valid response document throws here and is handled as a
                // reject.
                response = XMLHelper.DataContractDeserializeObject<TelemetryResponse>(responseXml);
            }
            catch (Exception e)
            {
                // Both the request and the raw reply are logged, which shows what the server
                // actually sent back.
                logger.ErrorFormat(source, "Failed to read the telemetry response. request '{0}' ; response: '{1}' ; Exeption: {2}", requestXml, responseXml, e);
                return false;
            }

            // The comparison is exact and case-sensitive, so a status of "success" counts as a
            // failure.
            if (response.status == "SUCCESS")
            {
                logger.DebugFormat(source, "Successed to send telemetry. request '{0}'", requestXml);
                return true;
            }

            logger.ErrorFormat(source, "Failed to send telemetry. status '{0}' description '{1}' request '{2}'", response.status, response.description, requestXml);
            return false;
        }
    }

    /// <summary>
    /// The root element is "request" with no namespace, and each member is serialized under its
    /// property name as written.
    /// </summary>
    [DataContract(Name = "request", Namespace = "")]
    public class TelemetryRequest : ICloneable
    {
        /// <summary>
        /// Field caps applied at serialization: 4000 for the large fields, 2000 for str_field1-3,
        /// and 250 for the org id and file list.
        /// </summary>
        private int maxFieldLengthLimit = 4000;
        /// <summary>
        /// This cap is applied to str_field1 through str_field3.
        /// </summary>
        private int medFieldLengthLimit = 2000;
        /// <summary>
        /// This cap is applied to organizational_identifier and list_of_files.
        /// </summary>
        private int minFieldLengthLimit = 250;

        /// <summary>
        /// With EmitDefaultValue set to false, a null string member is left out of the XML
        /// entirely.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string organizational_identifier { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string unique_client { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string hmac { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string protocol_version { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string client_version { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ck { get; set; }
        /// <summary>
        /// The int members keep default emission, so a value of 0 is still written to the XML.
        /// </summary>
        [DataMember]
        public int type { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string list_of_files { get; set; }
        [DataMember]
        public int int_field1 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field1 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field2 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field3 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field4 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field5 { get; set; }
        [DataMember]
        public int int_field2 { get; set; }
        [DataMember]
        public int int_field3 { get; set; }
        [DataMember]
        public int int_field4 { get; set; }
        [DataMember]
        public int int_field5 { get; set; }
        [DataMember]
        public int int_field6 { get; set; }
        [DataMember]
        public int int_field7 { get; set; }
        [DataMember]
        public int int_field8 { get; set; }
        [DataMember]
        public int int_field9 { get; set; }
        [DataMember]
        public int int_field10 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field6 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field7 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field8 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field9 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string str_field10 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string meta_data1 { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string meta_data2 { get; set; }

        /// <summary>
        /// Truncates the properties in place, so calling it mutates the request. The result is the
        /// XML that gets posted or stored for retry.
        /// </summary>
        public override string ToString()
        {
            // Each check keeps only the leading characters; a 4500-character meta_data1 becomes
            // its first 4000. Calling ToString a second time gives the same XML, because nothing
            // is left over its cap.
            if (meta_data1.ToSafeString().Length > maxFieldLengthLimit)
            {
                meta_data1 = meta_data1.Substring(0, maxFieldLengthLimit);
            }

            if (meta_data2.ToSafeString().Length > maxFieldLengthLimit)
            {
                meta_data2 = meta_data2.Substring(0, maxFieldLengthLimit);
            }

            // The first three string fields are capped at 2000, not 4000, so 2500 characters here
            // are cut to 2000.
            if (str_field1.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field1 = str_field1.Substring(0, medFieldLengthLimit);
            }

            if (str_field2.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field2 = str_field2.Substring(0, medFieldLengthLimit);
            }

            if (str_field3.ToSafeString().Length > medFieldLengthLimit)
            {
                str_field3 = str_field3.Substring(0, medFieldLengthLimit);
            }

            if (str_field4.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field4 = str_field4.Substring(0, maxFieldLengthLimit);
            }
            if (str_field5.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field5 = str_field5.Substring(0, maxFieldLengthLimit);
            }

            if (str_field6.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field6 = str_field6.Substring(0, maxFieldLengthLimit);
            }

            if (str_field7.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field7 = str_field7.Substring(0, maxFieldLengthLimit);
            }

            if (str_field8.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field8 = str_field8.Substring(0, maxFieldLengthLimit);
            }

            if (str_field9.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field9 = str_field9.Substring(0, maxFieldLengthLimit);
            }

            if (str_field10.ToSafeString().Length > maxFieldLengthLimit)
            {
                str_field10 = str_field10.Substring(0, maxFieldLengthLimit);
            }

            // The organization id and the file list get the smallest cap: a 300-character list is
            // cut to 250.
            if (organizational_identifier.ToSafeString().Length > minFieldLengthLimit)
            {
                organizational_identifier = organizational_identifier.Substring(0, minFieldLengthLimit);
            }

            if (list_of_files.ToSafeString().Length > minFieldLengthLimit)
            {
                list_of_files = list_of_files.Substring(0, minFieldLengthLimit);
            }
            // Serialization runs only after all the truncations, so the XML always reflects the
            // capped values.
            return XMLHelper.DataContractSerialize(this, false);
        }

        /// <summary>
        /// Shallow copy; the string members are shared, which is harmless because strings are
        /// immutable.
        /// </summary>
        public TelemetryRequest Clone()
        {
            return (TelemetryRequest)this.MemberwiseClone();
        }

        /// <summary>
        /// The explicit ICloneable member forwards to the typed Clone, so both routes return the
        /// same kind of copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }
    }

    /// <summary>
    /// The contract maps a root element named "response" with no namespace, and the two members map
    /// to its description and status child elements.
    /// </summary>
    [DataContract(Name = "response", Namespace = "")]
    class TelemetryResponse
    {
        [DataMember(Name = "description")]
        public String description { get; set; }

        [DataMember(Name = "status")]
        public String status { get; set; }
    }
}
