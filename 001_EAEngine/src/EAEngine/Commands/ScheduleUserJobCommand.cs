/*
 * Passes a user job description from the command data to the engine's ScheduleUserJob and posts
 * the job id back as a ScheduleUserJobResult. ScheduleUserJob is the JSON contract for that data.
 * Failures while scheduling or posting become an error completion.
 */
using EAEngine.Http;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using BribeTro;

namespace EAEngine.Commands
{
    public class ScheduleUserJob
    {
        [JsonProperty(PropertyName = "command_context")]
        public string CommandContext { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "rrule")]
        public string RRule { get; set; }

        /// <summary>
        /// Nullable, so a request that omits "recover" can be told apart from one that sets it to
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "recover")]
        public bool? Recover { get; set; }
    }

    //DESIGNNOTE:ScheduleUserJobCommand-ipc-signature (might not be a perfect fit)
    //  intended to provide user session access to Quartz...
    //
    //  https://www.quartz-scheduler.net/
    //  https://en.wikipedia.org/wiki/Quartz_(software)
    //
    public class ScheduleUserJobCommand : IEAEngineCommand
    {
        public string Description { get; } = "scheduling job";
        private static readonly ILog log = LogManager.GetLogger("ScheduleJobCommand");

        private readonly CommandContext command;
        private readonly IEAEngineInternal engine;
        private readonly IEAWebClientFactory webClientFactory;
        private readonly CancellationToken cancelToken;

        internal ScheduleUserJobCommand(IEAEngineInternal engine, IEAWebClientFactory webClientFactory,
            CommandContext command, CancellationToken cancelToken)
        {
            this.command = command;
            this.engine = engine;
            this.webClientFactory = webClientFactory;
            this.cancelToken = cancelToken;
        }

        public CommandCompletion Execute()
        {
            engine.NebulaEvent("event.command.start", command);
            ScheduleUserJob job = null;

            // Empty data leaves job null. Deserialization runs before the try, so malformed JSON
            // escapes Execute rather than becoming an error completion.
            if (!string.IsNullOrEmpty(command.Data))
            {
                job = JsonConvert.DeserializeObject<ScheduleUserJob>(command.Data);
            }

            try
            {
                //execute schedule command
                //DESIGNNOTE: .ipc-dependency (round-trip) this updates user settings and should then kickoff schedule

                //HACK: internal stuff with issue (Didn't look like it was possible to using an interface... kicking off cyclically)
                ((IEAEngineSchedulableMethods)engine).ScheduleUserJob(job);

                // The posted id is the one read from the request's JSON.
                engine.PostResultsToNebulaAsync(command, ExtendedResultTypes.ScheduleUserJobResult.ToResultType(), JsonConvert.SerializeObject(new { id = job.Id }));
                return CommandCompletion.Success();
            }
            catch (System.Exception e)
            {
                return CommandCompletion.Errors(new String[] { "Unable to schedule user job due to error: " + e.Message + "."});
            }
        }
    }
}
