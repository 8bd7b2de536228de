/*
 * Declares the contract of a DAF client. Callers initialize it for one blade type, then query
 * policies, licenses and the activation code. They send incidents, logs, payloads, status and
 * provider info, and finally finalize it. Four events push policies, activation changes, payloads
 * and commands back to the caller. State reports where the instance is in the UnInitialized,
 * Initialized, Finalized sequence.
 */
using System;
using System.Collections.Generic;

namespace EPNetDAF
{
    public interface IDAF
    {
        event EventHandler<PolicyReceivedEventArgs> PolicyReceived;

        event EventHandler<ActivationStatusNotificationEventArgs> ActivationStatusChanged;

        event EventHandler<PayloadArrivedEventArgs> PayloadArrived;

        event EventHandler<XMLEventArgs> CommandReceived;

        DAFState State { get; }

        bool InitializeDAF(eBladeType bladeType, HashSet<ePAC> supportedActivationStatuses);

        void FinalizeDAF();

        string GetPolicy(ePolicyType policyType, ePAC epac);

        bool ReportIncident(string IncidentID, ForensicsIncidentType IncidentType, string MaliciousPath, string Action, string ProtectionName, long TimeStamp, int HitCount, string IncidentXml);

        bool SendDataToLogServer(int eventId, string eventTypeString, LogConvertorSeverity severity, string productName, string productDescription, IEnumerable<string> userSpecificData);

        bool SendBladePayload(PayloadType payloadType, string payloadData);

        string GetLicenses();

        string GetLicensesFromEpsServer();

        void SendStatus(string StatusXML);

        /// <summary>
        /// destinationPath is an out parameter, so every implementation assigns it, even when the
        /// returned code is not success.
        /// </summary>
        eDafStubRetCode DownloadFile(string url, out string destinationPath);

        ePAC GetActivationCode();

        bool CollectProviderInfo(string ProviderName, Dictionary<string, string> Properties, Dictionary<string, string> XMLChunks, List<string> NotificationMsgs);
    }

    public enum DAFState
    {
        [System.ComponentModel.Description("UnInitialized")]
        UnInitialized = 0,
        [System.ComponentModel.Description("Initialized")]
        Initialized,
        [System.ComponentModel.Description("Finalized")]
        Finalized
    }
}
