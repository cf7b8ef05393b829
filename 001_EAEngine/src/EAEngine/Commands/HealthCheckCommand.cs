/*
 * Answers a health check by posting a HealthCheckResult whose status is the fixed text "OK",
 * together with the engine policy's ProtectService value. It then returns success, and a failure
 * while building or posting becomes an error completion.
 */
using EAEngine.DataContract;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;

namespace EAEngine.Commands
{
    public class HealthCheckCommand : IEAEngineCommand
    {
        public string Description { get; } = "checking health of endpoint agent";
        private static readonly ILog log = LogManager.GetLogger("HealthCheckCommand");

        private readonly CommandContext command;
        private readonly IEAEngineInternal engine;
        private readonly CancellationToken cancelToken;

        internal HealthCheckCommand(IEAEngineInternal engine,
            CommandContext command, CancellationToken cancelToken)
        {
            this.command = command;
            this.engine = engine;
            this.cancelToken = cancelToken;
        }

        /// <summary>
        /// Report the health status,
        /// and send the command results to Nebula.
        /// </summary>
        /// <returns></returns>
        public CommandCompletion Execute()
        {
            engine.NebulaEvent("event.command.start", command);
            try
            {
                var result = new HealthCheckResult
                {
                    Status = "OK",
                    ProtectedService = engine?.EnginePolicy?.ProtectService
                };

                var resultType = ExtendedResultTypes.HealthCheckResult;
                var resultData = JsonConvert.SerializeObject(result);
                // Nothing else is checked before reporting OK; reaching this point is the whole
                // check.
                engine.PostResultsToNebulaAsync(command, resultType.ToResultType(), resultData);

                return CommandCompletion.Success();
            }
            catch (System.Exception e)
            {
                return CommandCompletion.Errors(new string[] { "Health check failed due to error: " + e.Message + "." });
            }
        }
    }

}
