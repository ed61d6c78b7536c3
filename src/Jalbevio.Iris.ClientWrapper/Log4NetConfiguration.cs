using System;
using System.Collections.Specialized;
using Common.Logging;
using Common.Logging.Log4Net;
using Common.Logging.Simple;

namespace Jalbevio.Iris.ClientWrapper
{
    /// <summary>
    /// Simple class that can be used to read and set the log configuration for log4net. The caller provides the name of the configuration
    /// file and the underlying log4net class will use the information provided in this file to route and record any logs.
    /// The filename is assumed to reside in the current directory. 
    /// </summary>
    public class Log4NetConfiguration
    {
        /// <summary>
        /// Sets the configuration file used by the log4net logging framework.
        /// </summary>
        /// <param name="configFile"></param>
        public static void SetConfiguration(String configFile)
        {
            // "FILE-WATCH" makes log4net load configFile and reload it when the file changes; a
            // relative name resolves against the current directory.
            NameValueCollection properties = new NameValueCollection();
            properties["configType"] = "FILE-WATCH";
            properties["configFile"] = configFile;
            LogManager.Adapter = new Log4NetLoggerFactoryAdapter(properties);
        }
    }
}
