using System.Runtime.InteropServices;

namespace FRService.Library
{
  /// <summary>
  /// Wrapper class around the native dll for matching code fragments.
  /// </summary>
  public class NativeSsdeep
  {
    private const string _dllPath = "fuzzy.dll";

    private const int SPAMSUM_LENGTH = 64;
    /// <summary>
    /// Output buffer size passed to fuzzy_hash_filename. The native side writes a NUL-terminated
    /// string that must fit within it.
    /// </summary>
    public const int FUZZY_MAX_RESULT = 148;

    [DllImport(_dllPath, EntryPoint = "fuzzy_hash_filename", CallingConvention = CallingConvention.Cdecl)]
    public static extern int fuzzy_hash_filename([MarshalAs(UnmanagedType.LPStr)]string path, [MarshalAs(UnmanagedType.LPArray)]byte[] result);
  }
}
