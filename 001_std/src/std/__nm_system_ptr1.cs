using System.Runtime.CompilerServices;

namespace std
{
    #pragma warning disable 0169		// '{blah}' is never used
    #pragma warning disable 0414		// '{blah}' is assigned but its value is never used
    #pragma warning disable 0649		// Field '{blah}' is never assigned to, and will always have its default value '{blah}'
}
