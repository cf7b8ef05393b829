/*
 * Handles a command that sets the engine's log4net level from a JSON payload and reports the
 * outcome through the engine. Execute parses the requested level, applies it only when it differs
 * from the current one, and then posts a level-changed result. It finishes by firing a success or
 * failure event with the same context. The engine must also implement IEALoggingConfiguration,
 * otherwise the command fails without reading the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EAEngine.Configuration;
using BribeTro;
using Newtonsoft.Json;

namespace EAEngine.Boomerang
{
    /// <summary>
    /// Command for setting the logging level from command sent by Hoot via Boomerang.
    /// Will work only for engines that support IEALoggingConfiguration.
    /// </summary>
    public class SetLoggingLevelCommand : ICommand
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("SetLoggingLevelCommand");

        public const string CommandString = "command.logging.level.set";

        /// <summary>
        /// Status value placed in the payload built by SendLoggingLevelChangedEvent.
        /// </summary>
        public const string SetLoggingLevelChangedEvent = "event.logging.changed";
        /// <summary>
        /// Event names passed to engine.NebulaEvent when Execute finishes.
        /// </summary>
        public const string SetLoggingLevelCommandSuccessEvent = "event.command.success";
        public const string SetLoggingLevelCommandFailureEvent = "event.command.failure";

        private readonly IEAEngine engine;
        private readonly CommandContext context;

        public SetLoggingLevelCommand(IEAEngine engine, CommandContext context)
        {
            this.engine = engine;
            this.context = context;
        }

        /// <summary>
        /// Collects errors into a list instead of returning early, so each call sends one success
        /// or one failure event. On failure, the context's ErrorMessage and ErrorCode are set from
        /// the completion before the event fires.
        /// </summary>
        public CommandCompletion Execute()
        {
            CommandCompletion retValue = null;
            var errorMessages = new List<string>();
            // Starts at Info, so "info" and any unrecognised value both resolve to Info.
            var desiredLevel = log4net.Core.Level.Info;

            IEALoggingConfiguration loggingConfig = engine as IEALoggingConfiguration;
            if (loggingConfig != null)
                try
            {
                // A missing or malformed payload, or one without a Value, throws here or in
                // ToLower and is reported through the catch below.
                var command = JsonConvert.DeserializeObject<SetLogLevelCommand>(context.Data);
                // Matching is case-insensitive through ToLower; for example "WARN" selects Warn.
                switch (command.Value.ToLower())
                {
                    case "debug":
                        desiredLevel = log4net.Core.Level.Debug;
                        break;
                    case "warn":
                        desiredLevel = log4net.Core.Level.Warn;
                        break;
                    case "error":
                        desiredLevel = log4net.Core.Level.Error;
                        break;
                    case "info":
                        // Ok, was in the list of supported values, ignore...
                        break;
                    default:
                        log.Info("Unsupported value for logging level, defaulting to Info level");
                        break;
                }

                // Update only if level changed
                var currentLevel = loggingConfig.LogLevel;
                // When the level is unchanged no change result is posted, but the success event
                // still fires.
                if (currentLevel != desiredLevel)
                {
                    // Set the new level
                    loggingConfig.LogLevel = desiredLevel;

                    SendLoggingLevelChangedEvent(desiredLevel);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("Unable to set the logging level due to error: " + ex.Message + ".");
                log.Info("Unable to set the logging level", ex);
            }
            else
            {
                errorMessages.Add("Missing logging configuration interface.");
                log.Info("Unable to set the logging level due to missing logging configuration interface");
            }

            if (errorMessages.Any())
            {
                log.Error("Errors occurred setting the logging level");
                retValue = CommandCompletion.Errors(errorMessages);
                context.ErrorMessage = retValue.Mesage;
                context.ErrorCode = retValue.ErrorCode;
                engine.NebulaEvent(SetLoggingLevelCommandFailureEvent, context);
            }
            else
            {
                retValue = CommandCompletion.Success();
                engine.NebulaEvent(SetLoggingLevelCommandSuccessEvent, context);
            }

            return retValue;
        }

        /// <summary>
        /// Builds a status payload with the new level name in lower case and posts it as a
        /// DaBoomerang result. For example, Level.Warn gives level "warn".
        /// </summary>
        private void SendLoggingLevelChangedEvent(log4net.Core.Level newLevel)
        {
            var levelString = ("" + newLevel).ToLower();
            // The error fields are read before Execute sets them, so they carry whatever the
            // incoming context already held.
            var payload = new
            {
                status = SetLoggingLevelChangedEvent,
                error_code = context?.ErrorCode,
                error_message = context?.ErrorMessage,
                when_occurred = DateTime.UtcNow.ToString("o"),
                details = new
                {
                    level = levelString
                }
            };

            // Use to convert so that we can skip the nulls
            var json = JsonConvert.SerializeObject(payload, Formatting.None);
            engine.PostResultsToNebulaAsync(context, ResultType.DaBoomerang, json);
        }
    }
}
