/*
 * Answers a request for this machine's identifiers. Execute reads AccountId, MachineId and
 * NebulaMachineId from the engine, serializes them as a GetMachineIdsResult and posts them with
 * PostResultsToNebulaAsync. Any exception while reading or posting becomes an error completion
 * with the exception message.
 */
using EACommon.Utils;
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
    public class GetMachineIdsCommand : IEAEngineCommand
    {
        public string Description { get; } = "getting machine ids";
        private static readonly ILog log = LogManager.GetLogger("GetMachineIdsCommand");

        private readonly CommandContext command;
        private readonly IEAEngineInternal engine;
        private readonly CancellationToken cancelToken;

        internal GetMachineIdsCommand(IEAEngineInternal engine,
            CommandContext command, CancellationToken cancelToken)
        {
            this.command = command;
            this.engine = engine;
            this.cancelToken = cancelToken;
        }

        /// <summary>
        /// Collect the machine identifiers,
        /// and send the command results to Nebula.
        /// </summary>
        /// <returns></returns>
        public CommandCompletion Execute()
        {
            // The start event is sent before the try, so an exception from it is not turned into
            // an error completion.
            engine.NebulaEvent("event.command.start", command);
            try
            {
                //Get the machines identifiers by querying the interface
                //also querying the EA proper for the machine ID
                var result = new GetMachineIdsResult
                {
                    AccountId = engine.AccountId,
                    MachineId = engine.MachineId,
                    NebulaMachineId = engine.NebulaMachineId
                };

                var resultType = ExtendedResultTypes.GetMachineIdsResult;
                var resultData = JsonConvert.SerializeObject(result);
                // The post's return value is not awaited, so Success is returned once the call
                // returns.
                engine.PostResultsToNebulaAsync(command, resultType.ToResultType(), resultData);

                return CommandCompletion.Success();
            }
            catch(System.Exception e)
            {
                return CommandCompletion.Errors(
                    new String[] { "Unable to retrieve machine identifier due to error: " + e.Message + "."});
            }

        }
    }

}
