/*
 * Points the shared LogConfigUtil.Current at a fresh temp folder, logs one debug line and checks
 * that it lands in a single log_ file there.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Core;
using Xunit;

namespace Elbetix.SiriusCAD.Cloud.Client.Tests
{
    public class LogConfigTests
    {
        [Fact]
        public void InitWritesLoggedLinesIntoAFileInsideLogDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
            LogConfigUtil.Current.LogDir = dir;
            LogConfigUtil.Current.RootLevel = Level.Debug;
            LogConfigUtil.Current.Init();

            log4net.LogManager.GetLogger(typeof(LogConfigTests)).Debug("hello from the log test");
            // Shutdown flushes and closes the appenders, so the file is complete before it is
            // read.
            log4net.LogManager.Shutdown();

            var file = Directory.GetFiles(dir).Single();
            Assert.StartsWith("log_", Path.GetFileName(file));
            Assert.Contains("hello from the log test", File.ReadAllText(file));
        }
    }
}
