/*
 * Return codes from the DAF stub, such as the one IDAF.DownloadFile returns. Each code has a
 * Description attribute with readable text. -1 means not set and 0 means success. Every later
 * member takes the number after the one before it, so the last, e_DafStub_ERROR_FAIL_ALLOC, is 31.
 */
using System.ComponentModel;

namespace EPNetDAF
{
    public enum eDafStubRetCode
    {
        [Description("Not set")]
        e_DafStub_ERROR_NOT_SET = -1,
        [Description("Success")]
        e_DafStub_ERROR_DAF_ADAPTOR_SUCCESS = 0,
        [Description("DAF adaptor already exists")]
        e_DafStub_ERROR_DAF_ADAPTOR_EXISTS,
        [Description("DAF adaptor not exists")]
        e_DafStub_ERROR_DAF_ADAPTOR_NOT_EXISTS,
        [Description("Notification Peer already Exists")]
        e_DafStub_ERROR_DAF_NOTIFICATION_PEER_EXISTS,
        [Description("Notification Peer not exists")]
        e_DafStub_ERROR_DAF_NOTIFICATION_PEER_NOT_EXISTS,
        [Description("DAF adaptor failed to be allocated")]
        e_DafStub_ERROR_DAF_ADAPTOR_ALLOC_FAIL,
        [Description("Incorrect Blade type")]
        e_DafStub_ERROR_UNSUPPORTED_BLADE_TYPE,
        [Description("NotificationPeer allocation failed")]
        e_DafStub_ERROR_DAF_NOTIFICATION_PEER_ALLOC_FAIL,
        [Description("Failed to start DAF Adaptor")]
        e_DafStub_ERROR_DAF_ADAPTOR_START_FAIL,
        [Description("Failed to start thread")]
        e_DafStub_ERROR_START_THREAD,
        [Description("Unexpected wait finish")]
        e_DafStub_ERROR_UNEXPECTED_WAIT_END,
        [Description("failed getting thread exit code")]
        e_DafStub_ERROR_FAILED_GETTING_THREAD_EXIT_CODE,
        /// <summary>
        /// Counting on from success at 0, this download failure code is 12.
        /// </summary>
        [Description("DAF adaptor failed download file")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_DOWNLOAD_FILE,
        [Description("DAF adaptor failed query complience")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_QUERY_COMPLIENCE,
        [Description("DAF adaptor failed query policy content")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_QUERY_POLICY_CONTENT,
        [Description("DAF adaptor failed query policy activation")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_QUERY_POLICY_ACTIVATION,
        [Description("Notification Peer is not suiting the call")]
        e_DafStub_ERROR_DAF_NOTIFICATION_PEER_MISMATCH,
        [Description("Notification Peer cast failed")]
        e_DafStub_ERROR_DAF_NOTIFICATION_PEER_CAST_FAIL,
        [Description("Not enough memory allocated")]
        e_DafStub_ERROR_NOT_ENOUGH_ALLOCATED_MEMORY,
        [Description("Not enough memory allocated")]
        e_DafStub_ERROR_NULL_CALLBACK_SET,
        [Description("Failed to send payload")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_SEND_PAYLOAD,
        [Description("Failed to send log")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_SEND_LOG,
        [Description("Failed to send provider info")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_SEND_PROVIDER_INFO,
        [Description("failed to set operation status")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_SET_OPERATION_STATUS,
        [Description("Null pointer parameter")]
        e_DafStub_ERROR_NULL_POINTER_PARAMETER,
        [Description("Invalid parameter")]
        e_DafStub_ERROR_INVALID_PARAMETER,
        [Description("Set supported payload response types after init")]
        e_DafStub_ERROR_SET_SUPPORTED_PAYLOAD_RESPONSE_TYPES_AFTER_INIT,
        [Description("Adapter failed to send blade payload")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_SEND_BLADE_PAYLOAD,
        [Description("Adapter failed after getting CA certicate info")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_GET_CA_CERT_INFO,
        [Description("Adapter failed after report incident")]
        e_DafStub_ERROR_DAF_ADAPTOR_FAILED_REPORT_INCIDENT,
        [Description("Adapter failed after getting licenses")]
        e_DafStub_ERROR_DAF_ADAPTOR_GET_LICENSES,
		/// <summary>
		/// Because this member is last, new codes can follow it without changing any existing
		/// value.
		/// </summary>
		[Description("Adapter failed due to allocation")]
		e_DafStub_ERROR_FAIL_ALLOC
    }
}
