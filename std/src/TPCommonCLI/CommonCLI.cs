/*
 * Turns a null-terminated native character pointer into a managed string, copying up to the first
 * null character; a null pointer yields null.
 */
using System.Runtime.CompilerServices;
using std;
using CrtImplementationDetails;

namespace TPCommonCLI
{
    public class StringHelper
    {
        public static unsafe string ToManagedString(char* stringIncoming)
        {
            string result = null;
            if (stringIncoming != null)
            {
                result = new string(stringIncoming);
            }
            return result;
        }
    }

    internal class CallbackLogManagerWrapper
    {
    }
}
