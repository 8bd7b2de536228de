/*
 * Returns the immediate inner exception's message when there is one, otherwise the exception's own
 * message.
 */
using System;

namespace EPNetUpdater.Misc
{
    public class ExceptionErrorMessage
    {
        public static string GetExceptionError(Exception ex)
        {
            if (ex.InnerException == null)
                return ex.Message;
            return ex.InnerException.Message;
        }
    }
}
