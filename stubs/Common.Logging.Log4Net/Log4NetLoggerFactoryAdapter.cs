// Stand-in for the Common.Logging.Log4Net adapter (not served by any package registry): only the
// constructor that Log4NetConfiguration calls, giving Common.Logging loggers that write to log4net.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using log4net.Config;
using log4net.Core;
using log4net.Repository;

namespace Common.Logging.Log4Net
{
    /// <summary>
    /// Configures log4net and hands Common.Logging a log4net-backed logger for each name. With
    /// configType "FILE-WATCH", log4net is configured from configFile and reconfigured whenever
    /// the file changes.
    /// </summary>
    public class Log4NetLoggerFactoryAdapter : Common.Logging.Factory.AbstractCachingLoggerFactoryAdapter
    {
        private static readonly Assembly _repositoryAssembly = typeof(Log4NetLoggerFactoryAdapter).Assembly;

        public Log4NetLoggerFactoryAdapter(NameValueCollection properties)
        {
            if (properties["configType"] == "FILE-WATCH")
            {
                ILoggerRepository repository = log4net.LogManager.GetRepository(_repositoryAssembly);
                XmlConfigurator.ConfigureAndWatch(repository, new FileInfo(properties["configFile"]));
            }
        }

        protected override ILog CreateLogger(string name)
        {
            return new Log4NetLogger(log4net.LogManager.GetLogger(_repositoryAssembly, name).Logger);
        }

        /// <summary>
        /// Passes each Common.Logging call on to a log4net logger, keeping its level and exception.
        /// </summary>
        private class Log4NetLogger : Common.Logging.Factory.AbstractLogger
        {
            private readonly ILogger _logger;

            public Log4NetLogger(ILogger logger)
            {
                _logger = logger;
            }

            public override bool IsTraceEnabled { get { return _logger.IsEnabledFor(Level.Trace); } }
            public override bool IsDebugEnabled { get { return _logger.IsEnabledFor(Level.Debug); } }
            public override bool IsInfoEnabled { get { return _logger.IsEnabledFor(Level.Info); } }
            public override bool IsWarnEnabled { get { return _logger.IsEnabledFor(Level.Warn); } }
            public override bool IsErrorEnabled { get { return _logger.IsEnabledFor(Level.Error); } }
            public override bool IsFatalEnabled { get { return _logger.IsEnabledFor(Level.Fatal); } }

            protected override void WriteInternal(LogLevel level, object message, Exception exception)
            {
                _logger.Log(typeof(Log4NetLogger), ToLevel(level), message, exception);
            }

            private static Level ToLevel(LogLevel level)
            {
                switch (level)
                {
                    case LogLevel.Trace: return Level.Trace;
                    case LogLevel.Debug: return Level.Debug;
                    case LogLevel.Info: return Level.Info;
                    case LogLevel.Warn: return Level.Warn;
                    case LogLevel.Error: return Level.Error;
                    case LogLevel.Fatal: return Level.Fatal;
                    case LogLevel.Off: return Level.Off;
                    default: return Level.All;
                }
            }
        }
    }
}
