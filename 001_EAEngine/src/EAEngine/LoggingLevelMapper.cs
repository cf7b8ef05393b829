/*
 * Converts logging levels between log4net's Level and LoggingLevel in both directions, covering
 * Debug, Info, Warn and Error, with Info as the fallback for anything else.
 */
using log4net.Core;
using BribeTro;

namespace EAEngine
{
    public static class LoggingLevelMapper
    {
        public static LoggingLevel FromLog4netLevel(Level log4netLevel)
        {
            // Info is the default, so a level such as Level.Fatal fails every comparison below and
            // is returned as Info.
            LoggingLevel loggingLevel = LoggingLevel.Info;

            if (log4netLevel == Level.Info)
            {
                loggingLevel = LoggingLevel.Info;
            }
            else if (log4netLevel == Level.Debug)
            {
                loggingLevel = LoggingLevel.Debug;
            }
            else if (log4netLevel == Level.Warn)
            {
                loggingLevel = LoggingLevel.Warn;
            }
            else if (log4netLevel == Level.Error)
            {
                loggingLevel = LoggingLevel.Error;
            }

            return loggingLevel;
        }

        public static Level ToLog4netLevel(LoggingLevel level)
        {
            Level log4netLevel;

            switch (level)
            {
                case LoggingLevel.Debug:
                    log4netLevel = Level.Debug;
                    break;
                case LoggingLevel.Warn:
                    log4netLevel = Level.Warn;
                    break;
                case LoggingLevel.Error:
                    log4netLevel = Level.Error;
                    break;
                // Info and any value not listed above both map to Level.Info, so an unknown enum
                // value never leaves log4netLevel unset.
                case LoggingLevel.Info:
                default:
                    log4netLevel = Level.Info;
                    break;
            }

            return log4netLevel;
        }


    }
}
