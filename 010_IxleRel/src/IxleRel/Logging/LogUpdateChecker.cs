/*
 * Makes sure a log4net configuration file exists beside the running application before a
 * LogUpdater is built for it. GetLogUpdater calls VerifyLog4NetConfigFileExists, which either
 * aligns an existing file's root level with its rolling-file threshold or writes a built-in
 * default configuration when none is there. It then passes the outcome to the LogUpdater. Failures
 * at every step are absorbed, so the file is reported as not valid instead of an exception being
 * thrown.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Layout.Pattern;
using log4net.Repository.Hierarchy;
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace IxleRel.Logging
{
    public class LogUpdateChecker 

    {
        /// <summary>
        /// Shared with LogUpdater, which builds the same path from the AppDomain base directory and
        /// this name.
        /// </summary>
        public static readonly string Log4netConfigFilename = "log4net.config";

        /// <summary>
        /// Get the log updater for the log4net config on disk
        /// </summary>
        /// <returns></returns>
        public static ILogUpdater GetLogUpdater()
        {
            bool validLog4netConfig = false;
            try
            {
                // VerifyLog4NetConfigFileExists catches its own exceptions; anything that still
                // escapes leaves the flag false.
                validLog4netConfig = VerifyLog4NetConfigFileExists();
            }
            catch ( Exception )
            {
                //continue to default xml config below as to not disable logging
            }
            return new LogUpdater(validLog4netConfig);
        }

        /// <summary>
        /// Verifies that the log4net.config exists, creating a default one when it is missing
        /// </summary>
        internal static bool VerifyLog4NetConfigFileExists()
        {
            bool validLog4NetConfig = false;

            // The path is anchored to the AppDomain base directory, matching the path LogUpdater
            // opens.
            try
            {
                //check if log4net.config exists
                var expectedLog4NetConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    Log4netConfigFilename);

                if (File.Exists(expectedLog4NetConfig))
                {
                    validLog4NetConfig = true;
                    
                    // Only an existing file is aligned; a freshly written default already has both
                    // the root level and the rolling threshold at INFO.
                    FixLog4NetConfigConsistency(expectedLog4NetConfig);
                }
                else
                {

                    // CreateDefaultXmlConfig rethrows write failures, which the catch below
                    // absorbs, leaving the result false.
                    CreateDefaultXmlConfig(expectedLog4NetConfig);
                    // Existence is re-checked rather than assumed, so the result reflects whether
                    // the write really produced a file.
                    validLog4NetConfig = File.Exists(expectedLog4NetConfig);
                }
                
            }
            catch ( Exception )
            {
            }

            // True when the file existed, even if aligning it failed, or when it was created;
            // false when it is missing and could not be written.
            return validLog4NetConfig;
        }
        

        /// <summary>
        /// In newer versions of log4net config, the root level and rolling log level are independent values
        /// This caused logging to be inconsistent
        /// This method will update the root log config to match the given rolling log file config level
        /// </summary>
        private static void FixLog4NetConfigConsistency( string log4netConfigFilePath)
        {
            try
            {
                // The paths carry no namespace. This matches the default file, whose log4net
                // element declares only the xsi prefix and no default namespace. SelectSingleNode
                // takes the first RollingFileAppender threshold if there are several.
                var rollingLogFilePath =
                    $"/configuration/log4net/appender[@type='log4net.Appender.RollingFileAppender']/threshold";               

                var rootLogLevelPath = "/configuration/log4net/root/level";


                var doc = new XmlDocument();
                doc.Load( log4netConfigFilePath );
                
                var rollingLogLevelElement = doc.SelectSingleNode(rollingLogFilePath);
                var rootLogLevelElement = doc.SelectSingleNode(rootLogLevelPath);

                // Example: a threshold of DEBUG and a root level of INFO differ, so root becomes
                // DEBUG and the file is saved. If both nodes are missing, both values are null and
                // nothing changes. If only one is missing, the assignment throws, the catch below
                // swallows it, and the file is left as it was.
                if (rollingLogLevelElement?.Attributes?["value"]?.Value != rootLogLevelElement?.Attributes?["value"]?.Value )
                {
                    //set root log level to rolling file log level
                    rootLogLevelElement.Attributes["value"].Value = rollingLogLevelElement.Attributes["value"].Value;

                    //save out updated log4net.config
                    doc.Save(log4netConfigFilePath);
                }

            }
            catch 
            {
               //swallow
            }
        }

        /// <summary>
        /// Writes the fallback configuration: an event-log appender at WARN and a size-rolled file
        /// appender at INFO, both attached to a root at INFO. The file appender keeps ten backups
        /// of 5MB, uses minimal locking and UTF-8, and prefixes each line with the process id
        /// through ProcessIdPatternConverter. Any file already at the path is overwritten.
        /// </summary>
        static void CreateDefaultXmlConfig(string logConfigPath)
        {
            try
            {
                // %envFolderPath{CommonApplicationData} is a log4net PatternString token resolved
                // when the configuration is loaded. The conversion pattern is the same string
                // LogUpdater.SetLoggingPatternConverters enforces, so a default file needs no
                // rewrite there.
                string xmlConfig = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                   "<configuration>\r\n" +
                                   "  <configSections>\r\n" +
                                   "    <section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" />\r\n" +
                                   "  </configSections>\r\n" +
                                   "  <log4net xsi:noNamespaceSchemaLocation=\"log4net.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n" +
                                   "    <appender name=\"EventLogAppender\" type=\"log4net.Appender.EventLogAppender\">\r\n" +
                                   "      <param name=\"LogName\" value=\"Application\" />\r\n" +
                                   "      <param name=\"ApplicationName\" value=\"SolsaRix Endpoint Agent\" />\r\n" +
                                   "      <threshold value=\"WARN\" />\r\n" +
                                   "      <layout type=\"log4net.Layout.PatternLayout\">\r\n" +
                                   "        <conversionPattern value=\"%date [%-2thread] %-5level %logger %message%newline%exception\" />\r\n" +
                                   "      </layout>\r\n" +
                                   "    </appender>\r\n" +
                                   "    <appender name=\"RollingFileAppender\" type=\"log4net.Appender.RollingFileAppender\">\r\n" +
                                   "      <file type=\"log4net.Util.PatternString\" value=\"" + Path.Combine("%envFolderPath{CommonApplicationData}", "Draberia Endpoint Agent", "Logs", "EndpointAgent.txt") + "\" />\r\n" +
                                   "      <appendToFile value=\"true\" />\r\n" +
                                   "      <rollingStyle value=\"Size\" />\r\n" +
                                   "      <maxSizeRollBackups value=\"10\" />\r\n" +
                                   "      <maximumFileSize value=\"5MB\" />\r\n" +
                                   "      <staticLogFileName value=\"true\" />\r\n" +
                                   "      <threshold value=\"INFO\" />\r\n" +
                                   "      <lockingModel type=\"log4net.Appender.FileAppender+MinimalLock\" />\r\n" +
                                   "      <encoding value=\"utf-8\" />\r\n" +
                                   "      <layout type=\"log4net.Layout.PatternLayout\">\r\n" +
                                   "        <conversionPattern value=\"%date{yyyy-MM-dd HH:mm:ss,fffzzz} [%-5pid] [%-2thread] %-5level %logger %message%newline%exception\" />\r\n" +
                                   "        <converter>\r\n" +
                                   "          <name value=\"pid\" />\r\n" +
                                   "          <type value=\"IxleRel.Logging.ProcessIdPatternConverter,IxleRel\" />\r\n" +
                                   "        </converter>\r\n" +
                                   "      </layout>\r\n" +
                                   "    </appender>\r\n" +
                                   "    <root>\r\n" +
                                   "      <level value=\"INFO\" />\r\n" +
                                   "      <appender-ref ref=\"RollingFileAppender\" />\r\n" +
                                   "      <appender-ref ref=\"EventLogAppender\" />\r\n" +
                                   "    </root>\r\n" +
                                   "  </log4net>\r\n" +
                                   "</configuration>\r\n";
                File.WriteAllText(logConfigPath, xmlConfig);
            }
            catch
            {
                // Rethrows with the original stack, so the caller sees the write failure.
                throw;
            }
        }
    }
}
