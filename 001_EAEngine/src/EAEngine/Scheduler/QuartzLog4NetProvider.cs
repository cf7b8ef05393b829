/*
 * Routes Quartz's own log calls into a single log4net logger, putting the Quartz logger name
 * passed to GetLogger in front of each message. GetLogger returns a delegate that Quartz calls for
 * each log event. Info, Warn and Error go to the matching log4net level, while Debug and any level
 * without a case write no message. The context-opening methods keep no state and return null.
 */
using log4net;
using Quartz.Logging;
using System;

namespace EAEngine.Scheduler
{
    public class QuartzLog4NetProvider : ILogProvider
    {
        private static readonly ILog log = LogManager.GetLogger("QuartzLog4Net");
        public Logger GetLogger(string name)
        {
            return (level, func, exception, parameters) =>
            {
                // The message from func is written, followed by any parameters joined with
                // spaces, along with any exception the call carries; it is built only for the
                // levels that are written.
                if (func != null)
                {
                    // With name "Q", a message "up" and parameters {1, 2} this gives "Q up 1 2";
                    // with no parameters the text ends in a space.
                    string Message() => name + " " + func() + " " + string.Join(" ", parameters);
                    switch (level)
                    {
                        case LogLevel.Info:
                            log.Info(Message());
                            break;
                        case LogLevel.Warn:
                            log.Warn(Message());
                            break;
                        case LogLevel.Error:
                            log.Error(Message());
                            break;
                        case LogLevel.Debug:
                            break;
                    }
                    // The exception is written at Error level even when the level itself wrote no
                    // message, such as Debug, but never when func is null.
                    if (exception != null)
                    {
                        log.Error(exception);
                    }
                }
                // Every call returns true, including calls where func is null.
                return true;
            };
        }

        public IDisposable OpenMappedContext(string key, string value)
        {
            return null;
        }

        public IDisposable OpenMappedContext(string key, object value, bool destructure = false)
        {
            return null;
        }

        public IDisposable OpenNestedContext(string message)
        {
            return null;
        }
    }
}
