using log4net.Core;
using log4net.Layout.Pattern;
using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Provides a pattern layout converter that writes the current system
/// process id onto the output.
/// </summary>
/// <remarks>
/// <para>
/// It is used to output the platform dependent process id. Supports the <b>pid</b> option.
/// </para>
/// </remarks>
namespace IxleRel.Logging
{


    public class ProcessIdPatternConverter : PatternLayoutConverter
    {
        int _pid;

        /// <summary>
        /// The id is read once per converter instance, as it cannot change for the life of the
        /// process.
        /// </summary>
        public ProcessIdPatternConverter()
        {
            // The Process object is disposed straight away; only its integer id is kept.
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                _pid = currentProcess.Id;
            }
        }

        /// <summary>
        /// Converts the pattern to it's string representation
        /// </summary>
        /// <param name="writer">The TextWriter to write the formatted event to</param>
        /// <param name="loggingEvent">The event being logged</param>
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            writer.Write(_pid);
        }
    }
}
