/*
 * Result object returned by reference across AppDomains, built through factory methods. ErrorCode
 * 0 with a null Mesage means success, -2 means busy, -3 means retry, and -1 covers cancelled,
 * unknown command and error lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeTro
{
    public class CommandCompletion : MarshalByRefObject
    {
        public int ErrorCode { get; set; }
        public string Mesage { get; set; }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so a proxy held in another domain
        /// stays usable.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public static CommandCompletion Success() { return new CommandCompletion(); }

        public static CommandCompletion Busy() { return new CommandCompletion() { ErrorCode = -2, Mesage = "Plugin busy.Please try again later." }; }

        public static CommandCompletion Retry() { return new CommandCompletion() { ErrorCode = -3, Mesage = "Retry the operation" }; }

        /// <summary>
        /// Null or empty errors fall back to the fixed text. Otherwise the messages are joined with
        /// CRLF, so ["a","b"] gives "a\r\nb".
        /// </summary>
        public static CommandCompletion Cancelled(IEnumerable<string> errors = null)
        {
            if (errors != null && errors.Any())
            {
                return new CommandCompletion() { ErrorCode = -1, Mesage = string.Join("\r\n", errors) };
            }

            return new CommandCompletion() { ErrorCode = -1, Mesage = "Job was cancelled." };
        }

        public static CommandCompletion UnKnown() { return new CommandCompletion() { ErrorCode = -1, Mesage = "unknown command" }; }
        public static CommandCompletion Errors(string error) { return Errors(new[] { error }); }
        /// <summary>
        /// An empty list yields ErrorCode -1 with an empty message. A null list throws from
        /// string.Join.
        /// </summary>
        public static CommandCompletion Errors(IEnumerable<string> errors) { return new CommandCompletion() { ErrorCode = -1, Mesage = string.Join("\r\n", errors) }; }
    }
}
