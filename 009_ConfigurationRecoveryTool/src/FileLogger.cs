/*
 * Appends timestamped, tab-separated lines to a fixed log file under the common application data
 * folder and can also echo the message to the console. After each call the file size is checked,
 * and once it reaches 5 KB the log is moved aside into two numbered backups, dropping the oldest.
 */
using System;
using System.IO;

namespace ConfigurationRecoveryTool
{
    class FileLogger
    {
        #region Properties
        private static readonly string _filePath;
        private static readonly int _maximumFileSize;
        #endregion

        static FileLogger()
        {
            _maximumFileSize = 5 * 1024; // (bytes) 5 KB

            _filePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia Endpoint Agent", "Logs"), "EAConfigRecoveryTool.log");
        }

        #region Methods
        public static void LogError(string message, bool echoToConsole = false)
        {
            Log("ERROR", message, echoToConsole, true);
        }

        public static void LogInformation(string message, bool echoToConsole = false)
        {
            Log("INFO", message, echoToConsole, true);
        }

        public static void LogWarning(string message, bool echoToConsole = false)
        {
            Log("WARN", message, echoToConsole, true);
        }

        public static void ConsoleLog(string message)
        {
            Log("", message, true, false);
        }

        /// <summary>
        /// An empty level with logToFile false, as ConsoleLog passes, only prints the message. It
        /// still runs the size check below.
        /// </summary>
        static void Log(string level, string message, bool logToConsole, bool logToFile)
        {
            if (logToFile)
            {
                // A line looks like "2024-01-31 09:15:02,123+01:00<TAB>INFO<TAB>message".
                string logLine = string.Format(@"{0}	{1}	{2}", DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss,fffzzz"), level, message);

                // Append mode creates the file if it is absent but not the Logs folder. Write
                // errors are not caught here and reach the caller.
                using (StreamWriter logWriter = new StreamWriter(_filePath, true))
                {
                    logWriter.WriteLine(logLine);
                }
            }

            if (logToConsole)
            {
                Console.WriteLine(message);
            }

            // The size is checked after the write, so a file can pass 5 KB by one line before it
            // is rotated.
            FileInfo fileInfo = new FileInfo(_filePath);

            if (!fileInfo.Exists || fileInfo.Length < _maximumFileSize)
            {
                return;
            }

            string backup1Path = string.Format("{0}.1.bak", _filePath);
            string backup2Path = string.Format("{0}.2.bak", _filePath);

            // The order matters: drop .2, shift .1 to .2, then move the live log to .1. Each
            // failure is only printed, so later steps still run.
            if (File.Exists(backup2Path))
            {
                try
                {
                    File.Delete(backup2Path);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            if (File.Exists(backup1Path))
            {
                try
                {
                    File.Move(backup1Path, backup2Path);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            try
            {
                File.Move(_filePath, backup1Path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #endregion
    }
}
