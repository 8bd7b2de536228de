namespace ValteTra.NativeCode
{
    public class Winerror
    {
        /// <summary>
        /// Win32 error codes compared against native return values.
        /// </summary>
        internal const int E_NO_ERROR = 0;
        internal const int E_FILE_NOT_FOUND = 2;
        internal const int E_HANDLE_EOF = 38;                                                               // Marked as ERROR_HANDLE_EOF on MSDN although not found in WinError.h
        internal const int E_MORE_DATA = 234;                                                               // Marked as ERROR_MORE_DATA on MSDN although not found in WinError.h
        internal const int E_NO_TOKEN = 1008;
        internal const int E_NOT_ALL_ASSIGNED = 1300;
        /// <summary>
        /// An HRESULT, so it is uint; used as the default result before a verify call.
        /// </summary>
        internal const uint E_FAIL = 0x80004005;
    }
}
