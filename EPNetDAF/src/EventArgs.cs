/*
 * Plain data holders for events. Each class derives from EventArgs and only carries settable
 * properties, with no checks on what gets assigned to them.
 */
using System;

namespace EPNetDAF
{
    public class PolicyReceivedEventArgs : EventArgs
    {
        public Guid PolicyGuid { get; set; }
        public ePolicyType PolicyType { get; set; }
        public ePAC PolicyActivationCode { get; set; }
        public string PolicyXml { get; set; }
    }

    public class ActivationStatusNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// pSize is a separate property, and nothing here keeps it in step with intArr.Length.
        /// </summary>
        public int[] intArr { get; set; }
        public int pSize { get; set; }
    }

    public class PayloadArrivedEventArgs : EventArgs
    {
        public string PayloadType { get; set; }
        public string PayloadResponse { get; set; }
    }

    public class NewOperationArrivedArgs : EventArgs
    {
        public Guid OperationGUID { get; set; }
        public UInt32 OperationType { get; set; }
        public string OperationContent { get; set; }
    }

    /// <summary>
    /// Carries no data, so handlers get only the sender.
    /// </summary>
    public class XMLEventArgs : EventArgs
    {
    }
}
