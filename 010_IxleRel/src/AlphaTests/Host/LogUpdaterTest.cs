/*
 * Writes a minimal log4net.config with one pattern layout into the test's base directory and moves
 * the process's working folder elsewhere. It then checks that SetLoggingPatternConverters still
 * finds that file and adds the process-id converter to it.
 */
using System;
using System.IO;
using IxleRel.Logging;
using NUnit.Framework;

namespace AlphaTests.Host
{
    /// <summary>
    /// The service's first step: the process-id converter and pattern are written into the
    /// log4net.config beside it.
    /// </summary>
    [TestFixture]
    public class LogUpdaterTest
    {
        [Test]
        public void ConvertersAreWrittenBesideTheServiceWhateverItsWorkingFolder()
        {
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogUpdateChecker.Log4netConfigFilename);
            var workingFolder = Environment.CurrentDirectory;
            File.WriteAllText(config, "<configuration><log4net><appender name=\"file\" type=\"log4net.Appender.RollingFileAppender\">" +
                "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message\" /></layout></appender></log4net></configuration>");
            var otherFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The change of working folder is the point of the test: a path resolved against the
            // working folder would now miss the config.
            Environment.CurrentDirectory = otherFolder;
            try
            {
                LogUpdateChecker.GetLogUpdater().SetLoggingPatternConverters();

                StringAssert.Contains("IxleRel.Logging.ProcessIdPatternConverter", File.ReadAllText(config));
            }
            finally
            {
                // The working folder is restored before the deletes so later tests run where they
                // expect, and the config is removed because it sits beside the test assembly.
                Environment.CurrentDirectory = workingFolder;
                Directory.Delete(otherFolder);
                File.Delete(config);
            }
        }
    }
}
