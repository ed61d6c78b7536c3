/*
 * Switches Common.Logging to a log4net adapter configured from the given file path in FILE-WATCH
 * mode, replacing any adapter set before.
 */
using System.Collections.Specialized;
using Common.Logging;
using Common.Logging.Log4Net;

namespace Jalbevio.Iris.Client.Util
{
    public class Log4NetConfiguration
    {
        public static void SetConfiguration(string configFile)
        {
            var properties = new NameValueCollection();
            properties["configType"] = "FILE-WATCH";
            properties["configFile"] = configFile;
            LogManager.Adapter = new Log4NetLoggerFactoryAdapter(properties);
        }
    }
}
