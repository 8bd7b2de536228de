/*
 * Relays log calls to whatever ILog targets are attached: each of the three WriteLog overloads
 * raises its own event, and each attached target receives the call through its matching overload.
 * Targets are attached and detached with + and - on the one shared instance, which the static
 * constructor creates and the private constructor keeps unique.
 */
using System;
using ValteTra.Core;

namespace ValteTra.Helper.Log
{
    /// <summary>
    /// Singleton that forwards each log call to subscribed ILog targets through events.
    /// </summary>
    public class CallbackLogManager : LoggerBase, ILog
    {
        public static readonly CallbackLogManager Instance;

        static CallbackLogManager()
        {
            Instance = new CallbackLogManager();
        }

        private CallbackLogManager()
        {

        }

        /// <summary>
        /// Subscribes all three WriteLog overloads of the target; use -= with the same instance to
        /// detach.
        /// </summary>
        public static CallbackLogManager operator +(CallbackLogManager instance, ILog log)
        {
            // Each method group binds to the WriteLog overload whose signature fits that event's
            // delegate type, so one target fills all three events.
            instance.Log += log.WriteLog;
            instance.LogException += log.WriteLog;
            instance.LogFormat += log.WriteLog;

            // Returning the instance lets a variable holding it be used with += and -=.
            return instance;
        }

        public static CallbackLogManager operator -(CallbackLogManager instance, ILog log)
        {
            // Removal takes off one matching subscription per event, so a target added twice must
            // be removed twice.
            instance.Log -= log.WriteLog;
            instance.LogException -= log.WriteLog;
            instance.LogFormat -= log.WriteLog;

            return instance;
        }

        /// <summary>
        /// With no subscribers the call is dropped silently.
        /// </summary>
        public override void WriteLog(Type source, LogLevel level, Object message)
        {
            OnLog(source, level, message);
        }

        public override void WriteLog(Type source, LogLevel level, Object message, Exception ex)
        {
            OnLogException(source, level, message, ex);
        }

        public override void WriteLog(Type source, LogLevel level, string format, params object[] args)
        {
            OnLogFormat(source, level, format, args);
        }

        public delegate void LogHandler(Type source, LogLevel level, Object message);
        public delegate void LogExceptionHandler(Type source, LogLevel level, Object message, Exception ex);
        /// <summary>
        /// Because of params, format arguments can be passed inline when raising the event, and
        /// subscribers receive them as one array.
        /// </summary>
        public delegate void LogFormatHandler(Type source, LogLevel level, string format, params object[] args);

        public event LogHandler Log;
        public event LogExceptionHandler LogException;
        public event LogFormatHandler LogFormat;

        private void OnLog(Type source, LogLevel level, Object message)
        {
            // Copying the event to a local first means a handler detached on another thread
            // between the check and the call cannot leave a null to invoke.
            var handler = Log;
            if (handler != null)
            {
                handler(source, level, message);
            }
        }

        private void OnLogException(Type source, LogLevel level, Object message, Exception ex)
        {
            var handler = LogException;
            if (handler != null)
            {
                handler(source, level, message, ex);
            }
        }

        private void OnLogFormat(Type source, LogLevel level, string format, params object[] args)
        {
            var handler = LogFormat;
            if (handler != null)
            {
                handler(source, level, format, args);
            }
        }
    }
}
