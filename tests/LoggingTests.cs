/*
 * Checks that log4net settings applied through the library send ResolvedNameCache's debug log to a
 * file, and that the library follows later edits to the settings file. A module initializer writes
 * and applies the first settings before any test runs. The single test then switches to a second
 * settings file through ClientWrapper's SetConfiguration. Finally it rewrites that same file in
 * place to point at a third log and polls until entries land there.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Jalbevio.Iris.Client.Core.Impl;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// A new Guid per run keeps each run's settings and logs apart from earlier or parallel
        /// runs in the same temp folder.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "iris-log-" + Guid.NewGuid());

        /// <summary>
        /// The library's classes take their loggers once, when first used, so the logging set-up
        /// runs where a program would run it: at start, before any test.
        /// </summary>
        [ModuleInitializer]
        internal static void ConfigureAtStart()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "first.config"), Config("first.log"));
            Util.Log4NetConfiguration.SetConfiguration(Path.Combine(Dir, "first.config"));
        }

        /// <summary>
        /// The root logger is OFF and only ResolvedNameCache is set to DEBUG on the file appender,
        /// so each log holds only that class's lines, as "level logger message".
        /// </summary>
        private static string Config(string logFile)
        {
            return "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"" + Path.Combine(Dir, logFile) +
                   "\" /><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %logger %message%newline\" /></layout></appender>" +
                   "<root><level value=\"OFF\" /></root><logger name=\"Jalbevio.Iris.Client.Core.Impl.ResolvedNameCache\"><level value=\"DEBUG\" /><appender-ref ref=\"f\" /></logger></log4net>";
        }

        private static string Log(string logFile)
        {
            string path = Path.Combine(Dir, logFile);
            // A log file that does not exist yet reads as empty, so Contains checks fail or keep
            // polling instead of throwing.
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the test read while the appender still holds the file open
            // for writing.
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        [Fact]
        public void SetConfiguration_SendsLibraryLogToTheConfiguredFile_AndFollowsChangesToIt()
        {
            new ResolvedNameCache().AddMapping("alpha", 7);
            Assert.Contains("DEBUG Jalbevio.Iris.Client.Core.Impl.ResolvedNameCache AddMapping:  IN - name=alpha, clientId=7", Log("first.log"));

            string config = Path.Combine(Dir, "second.config");
            File.WriteAllText(config, Config("second.log"));
            ClientWrapper.Log4NetConfiguration.SetConfiguration(config);
            new ResolvedNameCache().AddMapping("beta", 8);
            Assert.Contains("AddMapping:  IN - name=beta, clientId=8", Log("second.log"));

            // The file is rewritten without another SetConfiguration call. A new mapping is added
            // on every poll, because mappings logged before the reload still went to second.log.
            File.WriteAllText(config, Config("third.log"));
            Wait.Until(() =>
            {
                new ResolvedNameCache().AddMapping("gamma", 9);
                return Log("third.log").Contains("name=gamma");
            }, 15000);
        }
    }
}
