using System.Collections.Generic;
using System.ServiceModel;
using FR.Entities.DTOs;
using FR.Entities.RequestData;
using FR.Entities;
using FR.Entities.Enum;

namespace FRService.Library
{
    /// <summary>
    /// File reputation Service interface.
    /// </summary>
    [ServiceContract]
    public interface IFRService
    {
        /// <summary>
        /// Gets information about file reputation.
        /// </summary>
        /// <param name="hash">Hash of the file.</param>
        /// <param name="requestData">Request initiater information, contains PC name and file name.</param>
        /// <returns>An instance of <see cref="FileReputationInfoDTO"/></returns>
        [OperationContract]
        FileReputationInfoDTO GetFileReputation(string hash, FileRequestData requestData = null);

        /// <summary>
        /// Gets information about URL/domain reputation.
        /// </summary>
        /// <param name="url">URL address.</param>
        /// <param name="requestData">Additional params.</param>
        /// <returns>An instance of <see cref="URLReputationInfoDTO"/></returns>
        [OperationContract]
        URLReputationInfoDTO GetURLReputation(string url, URLRequestData requestData = null);

        /// <summary>
        /// Gets information about IP reputaion.
        /// </summary>
        /// <param name="ip">Sting with IP address.</param>
        /// <returns>An instance of <see cref="IPReputationInfoDTO"/></returns>
        [OperationContract]
        IPReputationInfoDTO GetIPReputation(string ip);

        /// <summary>
        /// Gets information about certificate signer and certificate chain.
        /// </summary>
        /// <param name="filepath">Full path to file. No hash needed!</param>
        /// <param name="includeParents">Set it false, if certificate chain is not needed.</param>
        /// <returns>An instance of <see cref="CertificateResultDTO"/></returns>
        [OperationContract]
        CertificateResultDTO GetCerticateInfo(string filepath, bool includeParents = false);

        /// <summary>
        /// Simplify version of into: <seealso cref="GetCerticateInfo"/>.
        /// </summary>
        [OperationContract]
        bool HasTrustedCertificate(string filepath, bool includeParents = false);

        /// <summary>
        /// Categorizes root certificate into predefined classes.
        /// </summary>
        /// <param name="signerName">Signer name.</param>
        /// <returns>Category</returns>
        [OperationContract]
        CertificateCategory GetSignerCategory(string signerName);

        /// <summary>
        /// Gets information about list of IPs reputaion.
        /// </summary>
        /// <param name="ips">Strings with IPs address.</param>
        /// <param name="timeout">Time in milliseconds. Set Timeout.Infinite if infinite is needed.</param>
        /// <returns>An instance of <see cref="IPReputationInfoDTO"/></returns>
        [OperationContract]
        IEnumerable<IPReputationInfoDTO> GetIPReputationList(IEnumerable<string> ips, int timeout);

        /// <summary>
        /// Gets information about list of URLs reputaion.
        /// </summary>
        /// <param name="urls">Strings with URL addresses.</param>
        /// <param name="timeout">Time in milliseconds. Set Timeout.Infinite if infinite is needed.</param>
        /// <returns>An instance of <see cref="URLReputationInfoDTO"/></returns>
        [OperationContract]
        IEnumerable<URLReputationInfoDTO> GetURLReputationList(IEnumerable<string> urls, int timeout);


        /// <summary>
        /// Returns the reputation for the hash as a plain string rather than a
        /// FileReputationInfoDTO. Unlike GetFileReputation, it takes no request data, so no PC name
        /// or file name reaches the service.
        /// </summary>
        [OperationContract] 
        string GetFileReputationRaw(string hash);

        /// <summary>
        /// Tells whether the file with this hash is whitelisted. Like GetFileReputation, it
        /// identifies the file by its hash, not by a path.
        /// </summary>
        [OperationContract]
        bool IsWhite(string hash);

        /// <summary>
        /// Overload that decides whitelisting from a FileReputationInfoDTO the caller already
        /// holds. This lets a result from GetFileReputation be checked without passing its hash
        /// again.
        /// </summary>
        [OperationContract(Name = "IsWhiteByReputationInfo")]
        bool IsWhite(FileReputationInfoDTO reputationInfo);

        /// <summary>
        /// Tells whether the signing certificate of the file at this path is an ECC spoof. Like
        /// GetCerticateInfo, it takes a full file path, so the service must be able to read the
        /// file itself; a hash is not enough.
        /// </summary>
        [OperationContract]
        bool HasECCSpoofedCertificate(string filepath);
    }
}
