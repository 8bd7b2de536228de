/*
 * Declares the WinVerifyTrust interop types and helpers for checking a file's Authenticode
 * signature. A caller builds a WINTRUST_FILE_INFO with InitWintrustFileInfoStruct, then wraps it
 * with InitWintrustDataStructFromFile, which copies it into unmanaged memory and requests a verify
 * action, and then passes the result to WinVerifyTrust. DestroyWintrustDataStruct must follow with
 * the same data: it calls WinVerifyTrust again with the close action to release the verification
 * state, and then frees the unmanaged file info.
 */
namespace ValteTra.NativeCode
{
    using System;
    using System.Runtime.InteropServices;

    public class Wintrust
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINTRUST_FILE_INFO
        {
            public UInt32 cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        public enum StateAction
        {
            WTD_STATEACTION_IGNORE = 0,
            WTD_STATEACTION_VERIFY = 1,
            WTD_STATEACTION_CLOSE = 2,
            WTD_STATEACTION_AUTO_CACHE = 3,
            WTD_STATEACTION_AUTO_CACHE_FLUSH = 4,
        }

        public enum UIChoice
        {
            WTD_UI_ALL = 1,
            WTD_UI_NONE = 2,
            WTD_UI_NOBAD = 3,
            WTD_UI_NOGOOD = 4,
        }

        public enum RevocationChecks
        {
            WTD_REVOKE_NONE = 0,
            WTD_REVOKE_WHOLECHAIN = 1,
        }

        public enum UnionChoice
        {
            WTD_CHOICE_FILE = 1,
            WTD_CHOICE_CATALOG = 2,
            WTD_CHOICE_BLOB = 3,
            WTD_CHOICE_SIGNER = 4,
            WTD_CHOICE_CERT = 5,
        }

        public enum Provider
        {
            WTD_USE_IE4_TRUST_FLAG = 1,
            WTD_NO_IE4_CHAIN_FLAG = 2,
            WTD_NO_POLICY_USAGE_FLAG = 4,
            WTD_REVOCATION_CHECK_NONE = 16,
            WTD_REVOCATION_CHECK_END_CERT = 32,
            WTD_REVOCATION_CHECK_CHAIN = 64,
            WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 128,
            WTD_SAFER_FLAG = 256,
            WTD_HASH_ONLY_FLAG = 512,
            WTD_USE_DEFAULT_OSVER_CHECK = 1024,
            WTD_LIFETIME_SIGNING_FLAG = 2048,
            WTD_CACHE_ONLY_URL_RETRIEVAL = 4096,
        }

        /// <summary>
        /// Mirrors the native union: every pointer shares offset 0, and only the one named by
        /// dwUnionChoice is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct WinTrust_Choice
        {
            [FieldOffset(0)]
            internal System.IntPtr pFile;
            [FieldOffset(0)]
            internal System.IntPtr pCatalog;
            [FieldOffset(0)]
            internal System.IntPtr pBlob;
            [FieldOffset(0)]
            internal System.IntPtr pSgnr;
            [FieldOffset(0)]
            internal System.IntPtr pCert;
        }

        /// <summary>
        /// A C# struct without a StructLayout attribute is still sequential, so field order here
        /// must match the native WINTRUST_DATA layout.
        /// </summary>
        public struct WINTRUST_DATA
        {
            public UInt32 cbStruct;
            public System.IntPtr pPolicyCallbackData;
            public System.IntPtr pSIPClientData;
            public UInt32 dwUIChoice;
            public UInt32 fdwRevocationChecks;
            public UInt32 dwUnionChoice;
            public WinTrust_Choice Choice;
            public UInt32 dwStateAction;
            public System.IntPtr hWVTStateData;
            public System.IntPtr pwszURLReference;
            public UInt32 dwProvFlags;
            public UInt32 dwUIContext;
        }

        [DllImport("wintrust.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Action GUID for the generic Authenticode verification policy; it is marshaled to a
        /// pointer before each call.
        /// </summary>
        public const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        internal static uint DestroyWintrustDataStruct(WINTRUST_DATA wtd)
        {
            uint verifyTrustResult = Winerror.E_FAIL;

            IntPtr actionGuidPtr = IntPtr.Zero;
            IntPtr wintrustDataPtr = IntPtr.Zero;

            try
            {
                // Initialize WINTRUST_DATA structure.
                Guid actionGuid = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
                // WinVerifyTrust takes the action as a pointer, so the GUID is copied into COM
                // task memory.
                actionGuidPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(actionGuid));
                Marshal.StructureToPtr(actionGuid, actionGuidPtr, false);

                // wtd is a by-value copy, so switching it to the close action leaves the caller's
                // struct unchanged; hWVTStateData must still hold the handle the verify call
                // produced, or the close has nothing to release.
                wtd.dwStateAction = Convert.ToUInt32(StateAction.WTD_STATEACTION_CLOSE);

                wintrustDataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(wtd));
                Marshal.StructureToPtr(wtd, wintrustDataPtr, false);

                verifyTrustResult = WinVerifyTrust(IntPtr.Zero, actionGuidPtr, wintrustDataPtr);

                // Reads the struct back after the call so the cleanup below sees what the native
                // side left in it.
                wtd = (WINTRUST_DATA)Marshal.PtrToStructure(wintrustDataPtr, typeof(WINTRUST_DATA));
            }
            finally
            {
                // The finally block frees both unmanaged blocks even if the call throws.
                Marshal.DestroyStructure(wintrustDataPtr, typeof(WINTRUST_DATA));
                Marshal.FreeCoTaskMem(wintrustDataPtr);

                Marshal.DestroyStructure(actionGuidPtr, typeof(Guid));
                Marshal.FreeCoTaskMem(actionGuidPtr);
            }

            // The file info was allocated in InitWintrustDataStructFromFile; DestroyStructure
            // frees the path string marshaled into it before the block itself is freed.
            if (wtd.dwUnionChoice == Convert.ToUInt32(UnionChoice.WTD_CHOICE_FILE))
            {
                Marshal.DestroyStructure(wtd.Choice.pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeCoTaskMem(wtd.Choice.pFile);
            }

            return verifyTrustResult;
        }

        internal static WINTRUST_DATA InitWintrustDataStructFromFile(WINTRUST_FILE_INFO wfi)
        {
            WINTRUST_DATA result = new WINTRUST_DATA();
            // cbStruct carries the marshaled size, which the native side uses to recognise the
            // structure.
            result.cbStruct = (UInt32)Marshal.SizeOf(result);
            result.pPolicyCallbackData = IntPtr.Zero;
            result.pSIPClientData = IntPtr.Zero;
            // No UI and no revocation checks, so verification runs silently.
            result.dwUIChoice = Convert.ToUInt32(UIChoice.WTD_UI_NONE);
            result.fdwRevocationChecks = Convert.ToUInt32(RevocationChecks.WTD_REVOKE_NONE);
            result.dwUnionChoice = Convert.ToUInt32(UnionChoice.WTD_CHOICE_FILE);

            // The returned struct owns this unmanaged copy, including its marshaled path string;
            // DestroyWintrustDataStruct frees it.
            IntPtr pData = Marshal.AllocCoTaskMem(Marshal.SizeOf(wfi));
            Marshal.StructureToPtr(wfi, pData, false);
            result.Choice.pFile = pData;

            // A verify action keeps state data open until a matching close call.
            result.dwStateAction = Convert.ToUInt32(StateAction.WTD_STATEACTION_VERIFY);
            result.hWVTStateData = IntPtr.Zero;
            result.pwszURLReference = IntPtr.Zero;
            // URL retrieval uses only the local cache, so no network fetch is made.
            result.dwProvFlags = Convert.ToUInt32(Provider.WTD_CACHE_ONLY_URL_RETRIEVAL);
            result.dwUIContext = 0;

            return result;
        }

        internal static WINTRUST_FILE_INFO InitWintrustFileInfoStruct(string filePath)
        {
            WINTRUST_FILE_INFO result = new WINTRUST_FILE_INFO();
            result.cbStruct = (UInt32)Marshal.SizeOf(result);
            result.pcwszFilePath = filePath;
            // With no file handle, WinVerifyTrust opens the file by its path.
            result.hFile = IntPtr.Zero;
            result.pgKnownSubject = IntPtr.Zero;

            return result;
        }
    }
}
