/*
 * Managed mirror of an eight-byte native exception pointer, with its copy and destruction handed
 * to native helpers on Module1.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security; 

namespace std
{
    #pragma warning disable 0169		// '{blah}' is never used
    #pragma warning disable 0414		// '{blah}' is assigned but its value is never used
    #pragma warning disable 0649		// Field '{blah}' is never assigned to, and will always have its default value '{blah}'

    /// <summary>
    /// Sequential layout with a fixed size of 8 keeps the struct byte-compatible with the native
    /// object it stands for.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct exception_ptr
    {
        /// <summary>
        /// Both pointers go to the native helper as untyped addresses, so they must point at valid
        /// exception_ptr storage.
        /// </summary>
        public unsafe static void CopyConstruct(std.exception_ptr* destination, std.exception_ptr* source)
        {
            Module1.__ExceptionPtrCopy((void *)destination, (void *)source);
        }

        public unsafe static void Destroy(std.exception_ptr* target)
        {
            Module1.__ExceptionPtrDestroy((void *)target);
        }
    }
}
