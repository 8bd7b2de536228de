/*
 * Turns raw provider replies for a file hash, a URL or an IP address into the reputation DTOs
 * returned to callers. Each of the three methods follows the same steps: it builds the result for
 * the resource, derives ResponseCode from the reply status codes, and copies IsDiagnostics. In
 * diagnostics mode only provider name, status text and status code are recorded. Otherwise
 * reputation and context fields are copied from a successful reply after casting it to its
 * provider-specific type. The methods keep no state between calls.
 */
using FR.Entities;
using FR.Entities.Core;
using FR.Entities.DTOs;
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.Core.Enum;
using ReputationProvider.Entities.TC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ValteTra.Helper;


namespace FR.WAL
{
    /// <summary>
    /// Holds only static methods that the FileReputation, URLReputation and IPReputation entry
    /// points call once their providers have answered.
    /// </summary>
    public class Calculator
    {
        /// <summary>
        /// Unlike the URL and IP methods, this takes a list of replies, because a hash may be asked
        /// of several providers.
        /// </summary>
        public static FileReputationInfoDTO CalculateReputation(string resource, IEnumerable<JRepObject> objs, bool isDiagnostics)
        {
            var result = new FileReputationInfoDTO(resource);
            // ResponseCode is derived from the status codes of all replies together, including
            // those that are later ignored because they are not TC or not OK.
            result.ResponseCode = result.GetResponseCode(objs.Select(i => i.StatusCode));
            result.IsDiagnostics = isDiagnostics;

            foreach (var obj in objs)
            {
                if (result.IsDiagnostics)
                {
                    // In diagnostics mode every reply adds one entry, whatever its provider or
                    // status, and none of the reputation fields below are filled.
                    result.Diagnostics.Add(new ReputationDiagnosticDTO(obj.ProviderName, obj.StatusText, obj.StatusCode));
                }
                else
                {
                    // Only a TC reply with status OK feeds the result. Replies from other
                    // providers, and failed TC replies, leave the reputation fields at their
                    // defaults. If two TC replies succeed, scalar fields take the later one's
                    // values.
                    if (obj.ProviderName == ReputationProviderType.TC && obj.StatusCode == HttpStatusCode.OK)
                    {
                        // An explicit cast, so a TC reply of any other type throws
                        // InvalidCastException instead of being skipped.
                        var hashInfoDto = (JHashInfoDTO)obj;
                        result.Risk = hashInfoDto.ReputationData.Risk;
                        result.Severity = hashInfoDto.ReputationData.Severity;
                        result.Confidence = hashInfoDto.ReputationData.Confidence;
                        // Classification is assigned as it is here. The URL and IP methods turn
                        // theirs into a string through GetEnumStringAttribute.
                        result.Classification = hashInfoDto.ReputationData.Classification;

                        if (hashInfoDto.Findings != null)
                        {
                            result.OriginalFileName = hashInfoDto.Findings.OriginalFileName;
                            result.FileSize = hashInfoDto.Findings.FileSize;
                            result.FileVersion = hashInfoDto.Findings.FileVersion;
                            result.CompanyName = hashInfoDto.Findings.Company;
                            // SignedBy is appended to, not replaced, so with more than one
                            // successful TC reply the signers of all of them pile up in the
                            // result.
                            if (hashInfoDto.Findings.SignedBy != null) result.SignedBy.AddRange(hashInfoDto.Findings.SignedBy.ToList());
                            result.FileType = hashInfoDto.Findings.FileType;
                            result.TotalScanners = hashInfoDto.Findings.TotalScanners;
                            result.DetectByScanners = hashInfoDto.Findings.DetectByScanners;
                            result.FirstSeen = hashInfoDto.Findings.FirstSeen;

                        }

                        if (hashInfoDto.Context != null)
                        {
                            result.MalwareFamily = hashInfoDto.Context.MalwareFamily;
                            result.ProtectionName = hashInfoDto.Context.ProtectionName;

                            // MalwareTypes also accumulates across replies. A null source list
                            // adds nothing and leaves the existing list untouched.
                            if (hashInfoDto.Context.MalwareTypes != null) result.MalwareTypes.AddRange(hashInfoDto.Context.MalwareTypes);
                            if (hashInfoDto.Context.RelatedFiles != null)
                            {
                                result.RelatedFiles.SimilarFilesFound = hashInfoDto.Context.RelatedFiles.SimilarFilesFound;
                                // The similar-files list is recreated here, so each successful TC
                                // reply replaces the details of any earlier one rather than adding
                                // to them.
                                result.RelatedFiles.SimilarFilesDetails = new List<FilesSimilarDetail>();

                                // Each similar file is copied into the result's own
                                // FilesSimilarDetail type. SsdeepSimilarity is turned into an int
                                // on the way by StringHelper.ToSafeInt.
                                foreach (var i in hashInfoDto.Context.RelatedFiles.SimilarFilesDetails)
                                    result.RelatedFiles.SimilarFilesDetails.Add(new FilesSimilarDetail()
                                    {
                                        Classification = i.Classification,
                                        FileType = i.FileType,
                                        MD5 = i.MD5,
                                        SHA256 = i.SHA256,
                                        Ssdeep = i.Ssdeep,
                                        SsdeepSimilarity = StringHelper.ToSafeInt(i.SsdeepSimilarity),
                                        MalwareFamily = i.MalwareFamily
                                    });
                            }

                            if (hashInfoDto.Context.TCVerdict != null)
                            {
                                // The verdict is rebuilt as FR.Entities.TCVerdictData, written
                                // with its full name, from the provider's classification,
                                // confidence and risk, in that order.
                                result.TCVerdict = new FR.Entities.TCVerdictData(
                                    hashInfoDto.Context.TCVerdict.Classification,
                                    hashInfoDto.Context.TCVerdict.Confidence,
                                    hashInfoDto.Context.TCVerdict.Risk);
                            }
                        }

                        if (hashInfoDto.Summary != null)
                        {
                            // A fresh SummaryData replaces any earlier summary each time a reply
                            // carries one. Without a summary, result.Summary stays as the
                            // constructor left it.
                            result.Summary = new SummaryData();
                            result.Summary.BenignFeaturesCount = hashInfoDto.Summary.BenignFeaturesCount;
                            result.Summary.FeaturesCount = hashInfoDto.Summary.FeaturesCount;
                            result.Summary.MaliciousFeaturesCount = hashInfoDto.Summary.MaliciousFeaturesCount;
                            // The null-conditional ToList leaves a feature list null when the
                            // provider sent none, instead of an empty list.
                            result.Summary.BenignFeatures = hashInfoDto.Summary.BenignFeatures?.ToList();
                            result.Summary.Features = hashInfoDto.Summary.Features?.ToList();
                            result.Summary.MaliciousFeatures = hashInfoDto.Summary.MaliciousFeatures?.ToList();
                            if (hashInfoDto.Summary.FeaturesStatistics != null)
                            {
                                // FeaturesStatistics is set only when the source has statistics.
                                // Otherwise it keeps the default of the new SummaryData.
                                result.Summary.FeaturesStatistics = new List<FeatureStatistics>();
                                foreach (var i in hashInfoDto.Summary.FeaturesStatistics)
                                    result.Summary.FeaturesStatistics.Add(new FeatureStatistics()
                                    {
                                        FeatureName = i.FeatureName,
                                        ResourceType = i.ResourceType,
                                        Classification = i.Classification,
                                        Confidence = i.Confidence,
                                        Risk = i.Risk,
                                        Indication = i.Indication
                                    });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Handles one reply from one provider. Unlike the file method, it does not check the
        /// provider name, only the status.
        /// </summary>
        public static URLReputationInfoDTO CalculateURLReputation(string resource, JRepObject obj, bool isDiagnostics)
        {
            var result = new URLReputationInfoDTO(resource);
            // The single status is wrapped in an array so the same GetResponseCode used for
            // multiple file replies can be reused.
            result.ResponseCode = result.GetResponseCode(new HttpStatusCode[] { obj.StatusCode });
            result.IsDiagnostics = isDiagnostics;

            if (result.IsDiagnostics)
            {
                result.Diagnostics.Add(new ReputationDiagnosticDTO(obj.ProviderName, obj.StatusText, obj.StatusCode));
            }
            else
            {
                if (obj.StatusCode == HttpStatusCode.OK)
                {
                    var urlInfoDTO = (JURLInfoDTO)obj;
                    result.Risk = urlInfoDTO.ReputationData.Risk;
                    result.Severity = urlInfoDTO.ReputationData.Severity;
                    result.Confidence = urlInfoDTO.ReputationData.Confidence;
                    // The classification enum is stored as the string from its attribute, not as
                    // the enum value.
                    result.Classification = urlInfoDTO.ReputationData.Classification.GetEnumStringAttribute();

                    if (urlInfoDTO.Context != null)
                    {
                        result.MalwareFamily = urlInfoDTO.Context.MalwareFamily;
                        if (urlInfoDTO.Context.GoogleSafeBrowsingCategories != null) result.GoogleSafeBrowsingCategories.AddRange(urlInfoDTO.Context.GoogleSafeBrowsingCategories);
                        result.ProtectionName = urlInfoDTO.Context.ProtectionName;
                        // Brand and Type are written onto the result's existing Phishing object,
                        // not onto a new one.
                        result.Phishing.Brand = urlInfoDTO.Context.Phishing.Brand;
                        result.Phishing.Type = urlInfoDTO.Context.Phishing.Type;
                        result.VTPositives = urlInfoDTO.Context.VTPositives;

                        // Categories is always replaced with a new list of URLFilterCategory built
                        // from each source category's ID and Name.
                        result.Categories = new List<URLFilterCategory>();                        
                        foreach(var i in urlInfoDTO.Context.Categories)
                        {
                            result.Categories.Add(new URLFilterCategory { ID = i.ID, Name = i.Name});
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Has the same structure as the URL method: one reply, and fields are filled only when its
        /// status is OK and diagnostics are off.
        /// </summary>
        public static IPReputationInfoDTO CalculateIPReputation(string resource, JRepObject obj, bool isDiagnostics)
        {
            var result = new IPReputationInfoDTO(resource);
            result.ResponseCode = result.GetResponseCode(new HttpStatusCode[] { obj.StatusCode });
            result.IsDiagnostics = isDiagnostics;

            if (result.IsDiagnostics)
            {
                result.Diagnostics.Add(new ReputationDiagnosticDTO(obj.ProviderName, obj.StatusText, obj.StatusCode));
            }
            else
            {
                if (obj.StatusCode == HttpStatusCode.OK)
                {
                    var ipInfoDTO = (JIPInfoDTO)obj;
                    result.Risk = ipInfoDTO.ReputationData.Risk;
                    result.Severity = ipInfoDTO.ReputationData.Severity;
                    result.Confidence = ipInfoDTO.ReputationData.Confidence;
                    result.Classification = ipInfoDTO.ReputationData.Classification.GetEnumStringAttribute();

                    if (ipInfoDTO.Context != null)
                    {
                        result.MalwareFamily = ipInfoDTO.Context.MalwareFamily;
                        result.Asn = ipInfoDTO.Context.Asn;
                        result.AsOwner = ipInfoDTO.Context.AsOwner;

                        if (ipInfoDTO.Context.Location != null)
                        {
                            // Location fields are copied one by one into the result's existing
                            // Location object. When the reply has no location, that object stays
                            // as the constructor made it.
                            result.Location.AreaCode = ipInfoDTO.Context.Location.AreaCode;
                            result.Location.City = ipInfoDTO.Context.Location.City;
                            result.Location.CountryCode = ipInfoDTO.Context.Location.CountryCode;
                            result.Location.CountryName = ipInfoDTO.Context.Location.CountryName;
                            result.Location.DmaCode = ipInfoDTO.Context.Location.DmaCode;
                            result.Location.Latitude = ipInfoDTO.Context.Location.Latitude;
                            result.Location.Longitude = ipInfoDTO.Context.Location.Longitude;
                            result.Location.MetroCode = ipInfoDTO.Context.Location.MetroCode;
                            result.Location.PostalCode = ipInfoDTO.Context.Location.PostalCode;
                            result.Location.Region = ipInfoDTO.Context.Location.Region;
                        }
                    }
                }
            }

            return result;
        }
    }
}
