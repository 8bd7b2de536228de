/*
 * Contracts shared across the library: a service locator, a keyed attribute interface, the ILog
 * logging surface that LoggerBase implements and the LogLevel scale it uses.
 */
using ValteTra.Helper;
using System;
using System.Collections.Generic;

namespace ValteTra.Core
{
    public interface IServiceLocator
    {
        IEnumerable<Object> GetService<T>();
    }

    /// <summary>
    /// U is the key type. KeyAttribute and StringAttribute both implement it with string, and Key
    /// is read-only here even though both classes let it be set.
    /// </summary>
    public interface ICustomAttribute<U>
    {
        U Key { get; }
    }

    public interface ILog
    {
        void WriteLog(Type source, LogLevel level, Object message);
        void WriteLog(Type source, LogLevel level, Object message, Exception ex);
        void WriteLog(Type source, LogLevel level, string format, params object[] args);
        void Debug(Type source, Object message);
        void Info(Type source, Object message);
        void Warn(Type source, Object message);
        void Error(Type source, Object message);
        void Fatal(Type source, Object message);
        void Debug(Type source, Object message, Exception ex);
        void Info(Type source, Object message, Exception ex);
        void Warn(Type source, Object message, Exception ex);
        void Error(Type source, Object message, Exception ex);
        void Fatal(Type source, Object message, Exception ex);
        void DebugFormat(Type source, string format, params object[] args);
        void InfoFormat(Type source, string format, params object[] args);
        void WarnFormat(Type source, string format, params object[] args);
        void ErrorFormat(Type source, string format, params object[] args);
        void FatalFormat(Type source, string format, params object[] args);
    }

    /// <summary>
    /// Members run from Debug = 0 to Fatal = 4 in rising severity. Their names must match log4net
    /// level names, because Loghelper.SetLevel looks levels up by level.ToString().
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
