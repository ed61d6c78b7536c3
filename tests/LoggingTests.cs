using System;
using System.IO;
using System.Threading;
using Jalbevio.Iris.Client.Core.Impl;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class LoggingTests
    {
        private static string Config(string logFile)
        {
            return "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"" + logFile +
                   "\" /><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %logger %message%newline\" /></layout></appender>" +
                   "<root><level value=\"OFF\" /></root><logger name=\"Jalbevio.Iris.Client.Core.Impl.ResolvedNameCache\"><level value=\"DEBUG\" /><appender-ref ref=\"f\" /></logger></log4net>";
        }

        private static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        [Fact]
        public void SetConfiguration_SendsLibraryLogToTheFile_AndFollowsChangesToIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "iris-log-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string configFile = Path.Combine(dir, "log4net.config");
            string first = Path.Combine(dir, "first.log"), second = Path.Combine(dir, "second.log");
            File.WriteAllText(configFile, Config(first));

            Util.Log4NetConfiguration.SetConfiguration(configFile);
            new ResolvedNameCache().AddMapping("alpha", 7);
            Assert.Contains("DEBUG Jalbevio.Iris.Client.Core.Impl.ResolvedNameCache AddMapping:  IN - name=alpha, clientId=7", ReadShared(first));

            ClientWrapper.Log4NetConfiguration.SetConfiguration(configFile);
            File.WriteAllText(configFile, Config(second));
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!ReadShared(second).Contains("name=beta") && DateTime.Now < end)
            {
                Thread.Sleep(200);
                new ResolvedNameCache().AddMapping("beta", 8);
            }
            Assert.Contains("AddMapping:  IN - name=beta, clientId=8", ReadShared(second));
        }
    }
}
