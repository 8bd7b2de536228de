/*
 * Turns a raw JSON reputation reply for a URL into a JURLInfoDTO. Only a reply with status OK is
 * read; a non-OK status or a null object throws instead of returning. Fields come from the first
 * element of the response array: resource name, classification, severity, confidence and risk.
 * When a non-empty context is present, it also reads malware family, safe-browsing categories,
 * protection name, positive count, phishing brand and type, and filtering categories.
 */
#region Using Directives

using Newtonsoft.Json.Linq;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC;
using ReputationProvider.Entities.TC.Enum;
using System.Collections.Generic;
using System.Net;
using ValteTra.Helper;
using ReputationProvider.Entities.Core.Entities;

#endregion

namespace ReputationProvider.TC
{
    public class URLInfoParser
        : IParser
    {
        #region Public Methods and Operators

        public JRepObject Parse(JRepObject obj)
        {
            var info = new JURLInfoDTO(obj);

            if (obj != null)
            {
                if (obj.StatusCode == HttpStatusCode.OK)
                {
                    var code = ResponseCodeTC.None;
                    EnumHelper.TryParse(obj.SelectToken("response[0].status.code").ToSafeString(), out code);
                    info.ResourceName = obj.SelectToken("response[0].resource").ToSafeString();
                    // Each of these fields is read as a string and mapped onto its enum by name
                    // through EnumHelper.
                    var classification = EnumHelper.GetEnumFromString<URLClassification>(obj.SelectToken("response[0].reputation.classification").ToSafeString());
                    var severity = EnumHelper.GetEnumFromString<Severity>(obj.SelectToken("response[0].reputation.severity").ToSafeString());
                    var confidence = EnumHelper.GetEnumFromString<Confidence>(obj.SelectToken("response[0].reputation.confidence").ToSafeString());
                    // Risk is read with 0 passed as the default value.
                    var risk = obj.SelectToken("response[0].risk").ToSafeDouble(0);
                    info.ReputationData = new JURLReputationDataDTO(classification, severity, confidence, risk);

                    JToken context = obj.SelectToken("response[0].context");
                    // A missing or empty context object leaves info.Context as the DTO constructor
                    // set it, so no context fields are filled.
                    if (context != null && context.HasValues)
                    {
                        info.Context = new JURLContextDataDTO();
                        info.Context.MalwareFamily = context.SelectToken("malware_family").ToSafeString();
                        JToken categories = context.SelectToken("google_safe_browsing_categories");
                        // Only a present token is converted, and it must be an array of strings
                        // for ToObject to succeed; an absent one yields null.
                        info.Context.GoogleSafeBrowsingCategories = ((categories != null) ? categories.ToObject<List<string>>() : null);
                        info.Context.ProtectionName = context.SelectToken("protection_name").ToSafeString();
                        info.Context.VTPositives = context.SelectToken("vt_positives").ToSafeInt(0);

                        //phishing section
                        JToken phishing = obj.SelectToken("response[0].context.phishing");
                        // This is the same node as context.phishing, read from the root; an empty
                        // phishing object leaves Brand and Type untouched.
                        if (phishing != null && phishing.HasValues)
                        {
                            info.Context.Phishing.Brand = phishing.SelectToken("brand").ToSafeString();
                            info.Context.Phishing.Type = phishing.SelectToken("type").ToSafeString();
                        }

                        //filtering categories
                        JToken filteringCategories = obj.SelectToken("response[0].context.categories");
                        if (filteringCategories != null && filteringCategories.HasValues)
                        {
                            // Each array element is deserialized into a JURLFilterCategory by
                            // Json.NET.
                            info.Context.Categories = filteringCategories.ToObject<List<JURLFilterCategory>>();
                        }
                    }
                }
                else
                {
                    // Non-OK results end here, including the NoContent and error objects built by
                    // DataFetcherBase; the message carries the status converted back to
                    // HttpStatusCode.
                    throw new System.Exception(@"HTTP Error Status code: " + EnumHelper.GetEnumFromString<HttpStatusCode>(obj.StatusCode.ToSafeString()));
                }
            }
            else
            {
                throw new System.Exception(@"IPInfoDTO was null object");
            }

            return info;
        }

        #endregion
    }
}
