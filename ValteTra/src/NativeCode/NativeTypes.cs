/*
 * Win32 constants and structs shared by the P/Invoke classes. Each enum holds only the members in
 * use, and the numeric values match the Windows headers. Privilege carries each privilege's
 * Windows name in a String attribute, because LookupPrivilegeValue takes a name. TokenSource and
 * PrivilegeAttribute have no native counterpart and take implicit values.
 */
using System;
using System.Runtime.InteropServices;
using ValteTra.Attribute;

namespace ValteTra.NativeCode
{
    [Flags]
    public enum EFileAccess : uint
    {
        Delete = 0x10000,
        /// <summary>
        /// 0x80000000 does not fit in an int, which is why these enums use uint as their underlying
        /// type.
        /// </summary>
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000,
    }

    [Flags]
    public enum EFileShare : uint
    {
        /// <summary>
        /// None refuses any other open of the file while this handle is open.
        /// </summary>
        None = 0,
        Read = 1,
        Write = 2,
        Delete = 4,
    }

    public enum ECreationDisposition : uint
    {
        OpenExisting = 3,
    }

    [Flags]
    public enum EFileAttributes : uint
    {
        Archive = 0x20,
        Normal = 0x80,
        /// <summary>
        /// OpenReparsePoint opens the link itself rather than its target, and BackupSemantics is
        /// needed to get a handle to a directory.
        /// </summary>
        OpenReparsePoint = 0x00200000,
        BackupSemantics = 0x02000000,
    }

    public enum FileInformationClass
    {
        FileDispositionInfo = 4,
    }

    public enum COMPUTER_NAME_FORMAT
    {
        ComputerNameDnsDomain = 2,
    }

    public enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityImpersonation = 2,
    }

    [Flags]
    public enum MINIDUMP_TYPE : uint
    {
        Normal = 0,
        WithHandleData = 4,
        WithUnloadedModules = 0x20,
        WithProcessThreadData = 0x100,
        /// <summary>
        /// These are bit flags combined with |, so the declaration order does not follow numeric
        /// order.
        /// </summary>
        WithFullMemory = 2,
        WithFullMemoryInfo = 0x800,
        WithThreadInfo = 0x1000,
        IgnoreInaccessibleMemory = 0x20000,
        WithFullAuxiliaryState = 0x8000,
        WithTokenInformation = 0x40000,
    }

    public enum TokenSource
    {
        CurrentProcess,
        CurrentThread,
        /// <summary>
        /// CurrentThreadToken equals CurrentThread, so the two cannot be told apart at run time,
        /// and ToString may yield either name.
        /// </summary>
        CurrentThreadToken = CurrentThread,
    }

    public enum PrivilegeAttribute
    {
        Enabled,
        Removed,
        NotAssigned,
    }

    public enum Privilege
    {
        [String("SeBackupPrivilege")] SE_BACKUP_NAME,
        [String("SeRestorePrivilege")] SE_RESTORE_NAME,
        [String("SeShutdownPrivilege")] SE_SHUTDOWN_NAME,
        [String("SeSecurityPrivilege")] SE_SECURITY_NAME,
        [String("SeChangeNotifyPrivilege")] SE_CHANGE_NOTIFY_NAME,
    }

    public enum WinVerifyTrustResult : uint
    {
        Success = 0,
        SubjectNotTrusted = 0x800B0004,
        FileNotSigned = 0x800B0100,
    }

    public enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7,
    }

    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_SESSION_INFO
    {
        public uint SessionID;
        /// <summary>
        /// LPStr matches the ANSI binding of WTSEnumerateSessions in Wtsapi32.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        /// <summary>
        /// A LUID is a 64-bit value split into an unsigned low half and a signed high half.
        /// </summary>
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct LUID_AND_ATTRIBUTES
    {
        public LUID Luid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TOKEN_PRIVILEGE
    {
        public uint PrivilegeCount;
        /// <summary>
        /// The native struct ends in a variable-length array; this inline field holds exactly one
        /// entry, matching a PrivilegeCount of 1.
        /// </summary>
        public LUID_AND_ATTRIBUTES Privilege;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PRIVILEGE_SET
    {
        public uint PrivilegeCount;
        public uint Control;
        /// <summary>
        /// As in TOKEN_PRIVILEGE, one inline entry gives room for a single privilege.
        /// </summary>
        public LUID_AND_ATTRIBUTES Privilege;
    }
}
