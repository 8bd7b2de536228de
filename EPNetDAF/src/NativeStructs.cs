using System;
using System.Runtime.InteropServices;

namespace EPNetDAF
{
    /// <summary>
    /// What CollectProviderInfo hands to the agent: the name, then each list as a count and its
    /// unmanaged arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProviderInfo
    {
        public string providerName;
        public int numOfProperties;
        public IntPtr propertiesNames;
        public IntPtr propertiesValues;
        public int numOfXmlChunks;
        public IntPtr xmlChunkNames;
        public IntPtr xmlChunkData;
        public int numOfNotifications;
        public IntPtr notificationMsgs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct OperationStatusInfo
    {
    }
}
