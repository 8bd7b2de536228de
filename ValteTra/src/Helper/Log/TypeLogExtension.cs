/*
 * Extension methods that let any Type act as a log source. Each method hands the type, unchanged,
 * to the matching method of the shared CallbackLogManager.Instance, so a call reads as
 * typeof(Foo).Warn(...).
 */
using System;

namespace ValteTra.Helper.Log
{
    /// <summary>
    /// Logging through CallbackLogManager with the caller's type as the source: _source.Info(...).
    /// </summary>
    public static class TypeLogExtension
    {
        /// <summary>
        /// ex defaults to null, so a plain message needs no exception argument; both are passed on
        /// as given.
        /// </summary>
        public static void Debug(this Type source, object message, Exception ex = null)
        {
            CallbackLogManager.Instance.Debug(source, message, ex);
        }

        public static void Info(this Type source, object message, Exception ex = null)
        {
            CallbackLogManager.Instance.Info(source, message, ex);
        }

        /// <summary>
        /// No formatting happens here: format and args go to CallbackLogManager exactly as
        /// received.
        /// </summary>
        public static void InfoFormat(this Type source, string format, params object[] args)
        {
            CallbackLogManager.Instance.InfoFormat(source, format, args);
        }

        public static void Warn(this Type source, object message, Exception ex = null)
        {
            CallbackLogManager.Instance.Warn(source, message, ex);
        }

        public static void Error(this Type source, object message, Exception ex = null)
        {
            CallbackLogManager.Instance.Error(source, message, ex);
        }

        public static void ErrorFormat(this Type source, string format, params object[] args)
        {
            CallbackLogManager.Instance.ErrorFormat(source, format, args);
        }
    }
}
