/*
 * Implements every per-level method of ILog by forwarding to one of three abstract WriteLog
 * overloads with a fixed LogLevel, so a concrete logger such as Loghelper only has to write those
 * three. Plain calls go to the message overload and the Exception variants to the overload taking
 * the exception. The Format variants go to the params overload, which leaves formatting to the
 * subclass.
 */
using System;

namespace ValteTra.Core
{
    public abstract class LoggerBase : ILog
    {
        public void Debug(Type source, Object message)
        {
            WriteLog(source, LogLevel.Debug, message);
        }

        public void Info(Type source, Object message)
        {
            WriteLog(source, LogLevel.Info, message);
        }

        public void Warn(Type source, Object message)
        {
            WriteLog(source, LogLevel.Warn, message);
        }

        public void Error(Type source, Object message)
        {
            WriteLog(source, LogLevel.Error, message);
        }

        public void Fatal(Type source, Object message)
        {
            WriteLog(source, LogLevel.Fatal, message);
        }

        public void Debug(Type source, Object message, Exception ex)
        {
            WriteLog(source, LogLevel.Debug, message, ex);
        }

        public void Info(Type source, Object message, Exception ex)
        {
            WriteLog(source, LogLevel.Info, message, ex);
        }

        public void Warn(Type source, Object message, Exception ex)
        {
            WriteLog(source, LogLevel.Warn, message, ex);
        }

        public void Error(Type source, Object message, Exception ex)
        {
            WriteLog(source, LogLevel.Error, message, ex);
        }

        public void Fatal(Type source, Object message, Exception ex)
        {
            WriteLog(source, LogLevel.Fatal, message, ex);
        }

        /// <summary>
        /// Here format is a string and args an object[], so overload resolution picks the params
        /// WriteLog rather than the Object message overload, and args is passed on as the same
        /// array instead of being wrapped again.
        /// </summary>
        public void DebugFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Debug, format, args);
        }

        public void InfoFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Info, format, args);
        }

        public void WarnFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Warn, format, args);
        }

        public void ErrorFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Error, format, args);
        }

        public void FatalFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Fatal, format, args);
        }
        /// <summary>
        /// Subclasses decide what each level means. Loghelper maps each one to the log4net method
        /// of the same name, and a value outside the enum matches none of its cases and logs
        /// nothing.
        /// </summary>
        public abstract void WriteLog(Type source, LogLevel level, Object message);
        public abstract void WriteLog(Type source, LogLevel level, Object message, Exception ex);
        public abstract void WriteLog(Type source, LogLevel level, string format, params object[] args);
    }
}
