/*
 * Maps a level name to a Serilog level and creates a Microsoft.Extensions.Logging factory over a
 * single Serilog file sink, whose lines carry the time, managed thread id, level, source and
 * message.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Text;

namespace EATray.Logging
{
    /// <summary>
    /// Builds the tray's logger factory from the command-line switches App.GetLoggerSettings reads:
    /// a rolling file per user, at the given level, size and number of roll-backs.
    /// </summary>
    public static class LogConfiguration
    {
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{ThreadId}] {Level:u5} {SourceContext} - {Message}{NewLine}{Exception}";

        /// <summary>
        /// The path sits under the user's LocalApplicationData folder, so each Windows user gets a
        /// separate log.
        /// </summary>
        public static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Draberia", "Endpoint Agent", "Logs", "EATray.log");

        /// <summary>
        /// Accepts Serilog's level names and the log4net names the engine uses (Info, Warn, Fatal,
        /// Trace); anything else keeps the default, Information.
        /// </summary>
        public static LogEventLevel GetLogEventLevelFromString(string level, StringBuilder sb)
        {
            // Null becomes empty, and surrounding spaces and case are ignored, so " WARN " gives
            // Warning.
            switch ((level ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "info": return LogEventLevel.Information;
                case "warn": return LogEventLevel.Warning;
                case "trace": return LogEventLevel.Verbose;
                case "fatal": return LogEventLevel.Fatal;
            }

            // IsDefined rejects numbers outside the enum, so "3" gives Warning but "9" falls
            // through to the default.
            if (Enum.TryParse(level, true, out LogEventLevel result) && Enum.IsDefined(typeof(LogEventLevel), result))
            {
                return result;
            }

            sb?.AppendLine($"\tUnable to parse log level '{level}', using default");
            return LogEventLevel.Information;
        }

        public static ILoggerFactory CreateLoggerFactory(LogEventLevel level, int rollbacks, int maxBytes)
        {
            // retainedFileCountLimit also counts the live file, so rollbacks of 5 keeps 6 files; a
            // new file starts once one reaches maxBytes, and shared lets other processes write to
            // the same file.
            var logger = new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .Enrich.FromLogContext()
                .Enrich.With(new ThreadIdEnricher())
                .WriteTo.File(LogFilePath,
                    outputTemplate: OutputTemplate,
                    fileSizeLimitBytes: maxBytes,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: rollbacks + 1,
                    shared: true)
                .CreateLogger();

            // With dispose: true, disposing the factory also disposes the Serilog logger, which
            // flushes the file.
            return new Serilog.Extensions.Logging.SerilogLoggerFactory(logger, dispose: true);
        }

        private sealed class ThreadIdEnricher : Serilog.Core.ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory propertyFactory)
            {
                // AddPropertyIfAbsent keeps any ThreadId already on the event.
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ThreadId", Environment.CurrentManagedThreadId));
            }
        }
    }
}
