/*
 * Turns a TC hash reputation response into a JHashInfoDTO when the response arrived with HTTP 200.
 * Only the first element of the "response" array is read, using JSON path queries. The top-level
 * reputation fields come first. The optional findings, summary and context blocks follow, and each
 * is filled only when its token exists and has values. String lists are copied element by element,
 * while the summary and the similar-file details are deserialized whole with ToObject. The class
 * has no fields, so separate calls share no state.
 */
using System.Collections.Generic;
using System.Net;
using Entities.Context;
using ValteTra.Helper;
using ReputationProvider.Core;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using ReputationProvider.Entities.TC;
using ReputationProvider.Entities.TC.Enum;
using FR.Entities;
using ReputationProvider.Entities.Core.Entities;
using ReputationProvider.TC;

namespace ReputationProvider.TC
{
    /// <summary>
    /// IParser implementation for hash lookups. It holds no state, so one instance can serve any
    /// number of responses.
    /// </summary>
    public class HashInfoParser : IParser
    {
        #region IParser Members

        /// <summary>
        /// Always returns a DTO, even when obj is null or not OK. In that case the DTO is left
        /// unfilled and no exception is thrown.
        /// </summary>
        public JRepObject Parse(JRepObject obj)
        {
            // The DTO is created before any check, so a null obj is also passed to this
            // constructor.
            JHashInfoDTO hashInfo = new JHashInfoDTO(obj);
            if ((obj != null) && (obj.StatusCode == HttpStatusCode.OK))
            {
                ResponseCodeTC responseCode = ResponseCodeTC.NODATA; // should not happenned
                // The parsed status code goes unread below. If the parse fails, responseCode keeps whatever
                // value TryParse leaves in it.
                EnumHelper.TryParse<ResponseCodeTC>(obj.SelectToken("response[0].status.code").ToSafeString(), out responseCode);
                // Only response[0] is read, and any further entries in the response array are
                // ignored.
                hashInfo.ResourceName = obj.SelectToken("response[0].resource").ToSafeString();
                FileClassification fileClassification = obj.SelectToken("response[0].reputation.classification").ToSafeString().GetEnumFromString<FileClassification>();
                Severity severity = obj.SelectToken("response[0].reputation.severity").ToSafeString().GetEnumFromString<Severity>();
                Confidence confidence = obj.SelectToken("response[0].reputation.confidence").ToSafeString().GetEnumFromString<Confidence>();
                // A missing or non-numeric risk becomes 0.
                double risk = obj.SelectToken("response[0].risk").ToSafeDouble(0);
                // ReputationData is built now from the local values. The tc_verdict block later
                // reassigns the same locals, but that does not change the values already stored
                // here.
                hashInfo.ReputationData = new JReputationDataDTO()
                {
                    Classification = fileClassification,
                    Confidence = confidence,
                    Severity = severity,
                    Risk = risk
                };
                // The findings fields below are read through paths relative to this token, not
                // from obj.
                var findings = obj.SelectToken("response[0].findings");
                // An empty findings object is treated like a missing one, and Findings stays
                // unset.
                if ((findings != null) && findings.HasValues)
                {
                    // The counts map from different key names: total goes to TotalScanners and
                    // positives goes to DetectByScanners. For example, total 70 with positives 3
                    // is stored as 3 detections out of 70 scanners. A missing count becomes 0.
                    hashInfo.Findings = new JFindingsDataDTO()
                    {
                        FileType = findings.SelectToken("file_type").ToSafeString(),
                        TotalScanners = findings.SelectToken("total").ToSafeInt(0),
                        DetectByScanners = findings.SelectToken("positives").ToSafeInt(0),
                        OriginalFileName = findings.SelectToken("file_name").ToSafeString(),
                        FileVersion = findings.SelectToken("file_version").ToSafeString(),
                        Company = findings.SelectToken("company").ToSafeString(),
                    };
                    // An empty or missing signed_by leaves SignedBy unset rather than setting an
                    // empty list. Signers are kept in the order the server sends them.
                    var signedBy = findings.SelectToken("signed_by");
                    if ((signedBy != null) && (signedBy.HasValues))
                    {
                        List<string> signers = new List<string>();
                        foreach (var s in signedBy.Children())
                        {
                            signers.Add(s.ToSafeString());
                        }
                        hashInfo.Findings.SignedBy = signers;
                    }

                    // These two are set after the SignedBy block and read from the same findings
                    // token.
                    hashInfo.Findings.FileSize = findings.SelectToken("file_size").ToSafeLong();
                    hashInfo.Findings.FirstSeen = findings.SelectToken("first_seen").ToSafeString();
                   
                }

                // Unlike findings, the summary is deserialized in one step. The fields it fills
                // therefore depend on how JSummaryDataDTO maps to JSON, not on reads in this
                // method.
                var summary = obj.SelectToken("response[0].summary");
                if ((summary != null) && summary.HasValues)
                {
                    hashInfo.Summary = summary.ToObject<JSummaryDataDTO>();
                }

                // The context block is optional. Without it, Context stays unset and the malware,
                // related-resource and verdict data are skipped.
                var context = obj.SelectToken("response[0].context");
                if ((context != null) && context.HasValues)
                {
                    hashInfo.Context = new JFileContextDataDTO()
                    {
                        MalwareFamily = context.SelectToken("malware_family").ToSafeString(),
                        ProtectionName = context.SelectToken("protection_name").ToSafeString()
                    };
                    // Malware types follow the same pattern as signers: each child is converted to
                    // a string, and an empty array leaves MalwareTypes unset.
                    var malwareTypes = context.SelectToken("malware_types");
                    if ((malwareTypes != null) && (malwareTypes.HasValues))
                    {
                        List<string> types = new List<string>();
                        foreach (var s in malwareTypes.Children())
                        {
                            types.Add(s.ToSafeString());
                        }
                        hashInfo.Context.MalwareTypes = types;
                    }

                    // This repeats the ProtectionName already set in the initializer, with the
                    // same value.
                    hashInfo.Context.ProtectionName = context.SelectToken("protection_name").ToSafeString();
                    // SimilarFilesFound is set whenever related_resources has values, even when no
                    // details list comes with it.
                    var fileRelatedRes = context.SelectToken("related_resources");
                    if ((fileRelatedRes != null) && (fileRelatedRes.HasValues))
                    {
                        hashInfo.Context.RelatedFiles = new JFileRelatedResources()
                        {
                            SimilarFilesFound = fileRelatedRes.SelectToken("similar_files_found").ToSafeInt(0)
                        };
                        var similarFiles = fileRelatedRes.SelectToken("similar_files_details");
                        if ((similarFiles != null) && (similarFiles.HasValues))
                        {
                            // The detail entries are deserialized straight into
                            // JFilesSimilarDetail objects, so their field names must match that
                            // type's JSON mapping.
                            hashInfo.Context.RelatedFiles.SimilarFilesDetails = similarFiles.ToObject<List<JFilesSimilarDetail>>();
                        }
                    }
                    // The verdict's classification, confidence and risk reuse the top-level
                    // variables and overwrite them. Severity is not part of the verdict.
                    var tcVerdict = context.SelectToken("tc_verdict");
                    if ((tcVerdict != null) && (tcVerdict.HasValues))
                    {
                        // These tokens are read through absolute paths from obj, not relative to
                        // the context token.
                        fileClassification = obj.SelectToken("response[0].context.tc_verdict.classification").ToSafeString().GetEnumFromString<FileClassification>();
                        confidence = obj.SelectToken("response[0].context.tc_verdict.confidence").ToSafeString().GetEnumFromString<Confidence>();
                        risk = obj.SelectToken("response[0].context.tc_verdict.risk").ToSafeDouble(0);
                        hashInfo.Context.TCVerdict = new JReputationDataDTO()
                        {
                            Classification = fileClassification,
                            Confidence = confidence,
                            Risk = risk
                        };
                    }
                }
            }
            // The same DTO is returned on every path. A caller must expect Findings, Summary,
            // Context and its nested parts to be unset whenever the matching block was absent or
            // empty.
            return hashInfo;
        }
        #endregion
    }
}
