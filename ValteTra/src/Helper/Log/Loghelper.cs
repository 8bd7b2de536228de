/*
 * Process-wide log4net wrapper, created once through CreateInstance and then reached through
 * Instance. Construction sets global context properties for layouts and loads the XML
 * configuration with file watching. GetLogger then hands out one cached log4net logger per source
 * type under a lock, and the three WriteLog overrides send each LogLevel to the matching log4net
 * call. The static helpers change levels or an appender's file at run time, acting on the
 * repository that is already configured.
 */
using EPNetAssemblyResolver;
using ValteTra.Core;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ILog = log4net.ILog;

namespace ValteTra.Helper.Log
{
    public sealed class Loghelper : LoggerBase
    {
        /// <summary>
        /// Runs once before the first use of Loghelper and registers the directory at
        /// Paths.Log4NetLibraryPath with AssemblyResolver.
        /// </summary>
        static Loghelper()
        {
            AssemblyResolver.AddDirectory(Paths.Log4NetLibraryPath);
        }

        private static Loghelper _Instance;
        private static Dictionary<Type, ILog> _loggers;
        private static readonly object _lock = new object();

        public string ConfigurationFile { get; private set; }

        /// <summary>
        /// A call to the parameterless constructor always throws, so instances come only from
        /// CreateInstance.
        /// </summary>
        private Loghelper()
        {
            throw new Exception("Unable to use this constructor: Use CreateInstance before to create a new instance");
        }

        public static Loghelper Instance
        {
            get
            {
                if (_Instance == null)
                    throw new Exception(
                        "Loghelper instance has not been created. Use CreateInstance before to create a new instance");

                return _Instance;
            }
            internal set
            {
                _Instance = value;
            }
        }

        /// <summary>
        /// Throws if an instance already exists, so only the first CreateInstance call, of either
        /// overload, configures logging. The other overload uses the relative name log4net.xml.
        /// </summary>
        public static Loghelper CreateInstance(string configurationFile)
        {
            if (_Instance != null)
                throw new Exception("Loghelper instance already created");

            return _Instance = new Loghelper(configurationFile);
        }

        public static Loghelper CreateInstance()
        {
            if (_Instance != null)
                throw new Exception("Loghelper instance already created");

            return _Instance = new Loghelper("log4net.xml");
        }

        public static bool HasInstance()
        {
            return _Instance != null;
        }

        /// <summary>
        /// Configuration happens only while the static _loggers is still null. A later instance,
        /// such as one made after Instance is reset internally, skips it and leaves
        /// ConfigurationFile null.
        /// </summary>
        private Loghelper(string configurationFile)
        {
            if (_loggers == null)
            {
                ConfigurationFile = configurationFile;
                log4net.GlobalContext.Properties["pid"] = Process.GetCurrentProcess().Id;
                log4net.GlobalContext.Properties["pid_hex"] = Process.GetCurrentProcess().Id.ToString("x");
                log4net.GlobalContext.Properties["psname"] = Process.GetCurrentProcess().ProcessName;
                // The value is rendered by calling its ToString, which reads the thread id current
                // at that moment rather than the id of the thread that created it.
                log4net.GlobalContext.Properties["thread-id_hex"] = new ManagedThreadViewer();
                // ConfigureAndWatch reloads the configuration when the file changes. _loggers is
                // created only after this, and GetLogger needs it, so logging before
                // CreateInstance fails.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(configurationFile));
                _loggers = new Dictionary<Type, ILog>();
            }
        }

        /// <summary>
        /// Returns the first appender in the default repository whose name matches exactly, or null
        /// when none does.
        /// </summary>
        internal static log4net.Appender.IAppender FindAppender(string appenderName)
        {
            foreach (log4net.Appender.IAppender appender in log4net.LogManager.GetRepository().GetAppenders())
            {
                if (appender.Name == appenderName)
                {
                    return appender;
                }
            }
            return null;
        }

        public static void SetLevel(Type source, LogLevel level)
        {
            ILog log = GetLogger(source);
            Logger logger = (Logger)log.Logger;
            // Maps the LogLevel name, such as "Warn", to the repository's level of that name and
            // sets it on this source's logger.
            logger.Level = logger.Hierarchy.LevelMap[level.ToString()];
        }

        public static void SetLevel(LogLevel level)
        {
            // Changes only loggers that GetLogger has already cached, so sources first used later
            // keep the configured level.
            _loggers.ToList().ForEach(logger => SetLevel(logger.Key, level));
        }

        public static void SetFilePath(string appenderName, string filePath)
        {
            log4net.Appender.IAppender appender = FindAppender(appenderName);
            // A missing appender, or one that is not a FileAppender, is ignored. ActivateOptions
            // makes the new File take effect.
            if (appender != null && appender is FileAppender)
            {
                FileAppender fileAppender = (FileAppender)appender;
                fileAppender.File = filePath;
                fileAppender.ActivateOptions();
            }
        }

        public static ILog GetLogger(Type source)
        {
            lock (_lock)
            {
                if (source == null)
                    source = typeof(Loghelper);

                if (_loggers.ContainsKey(source))
                    return _loggers[source];

                ILog log = LogManager.GetLogger(source);
                _loggers.Add(source, log);
                return log;
            }
        }

        public override void WriteLog(Type source, LogLevel level, object message)
        {
            ILog log = GetLogger(source);

            switch (level)
            {
                case LogLevel.Debug: log.Debug(message); break;
                case LogLevel.Info: log.Info(message); break;
                case LogLevel.Warn: log.Warn(message); break;
                case LogLevel.Error: log.Error(message); break;
                case LogLevel.Fatal: log.Fatal(message); break;
            }
        }

        public override void WriteLog(Type source, LogLevel level, object message, Exception ex)
        {
            ILog log = GetLogger(source);

            switch (level)
            {
                case LogLevel.Debug: log.Debug(message, ex); break;
                case LogLevel.Info: log.Info(message, ex); break;
                case LogLevel.Warn: log.Warn(message, ex); break;
                case LogLevel.Error: log.Error(message, ex); break;
                case LogLevel.Fatal: log.Fatal(message, ex); break;
            }
        }

        public override void WriteLog(Type source, LogLevel level, string format, params object[] args)
        {
            ILog log = GetLogger(source);

            switch (level)
            {
                case LogLevel.Debug: log.DebugFormat(format, args); break;
                case LogLevel.Info: log.InfoFormat(format, args); break;
                case LogLevel.Warn: log.WarnFormat(format, args); break;
                case LogLevel.Error: log.ErrorFormat(format, args); break;
                case LogLevel.Fatal: log.FatalFormat(format, args); break;
            }
        }
    }
}
