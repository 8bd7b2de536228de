/*
 * Entry point; hands all work to `Engine.Run`, ignoring `args`.
 */
using SBASignatureUpdater.Helpers;

namespace SBASignatureUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            Engine.Run();
        }
    }
}
