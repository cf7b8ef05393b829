/*
 * Declares what a command run reports back: a data string, an exit code and a message.
 */
using EACmd.DataContract;
using EACmd.DataContract.Responses;
using log4net;
using BribeTro;
using Newtonsoft.Json;

namespace EACmd.Commands
{
    public interface IAmACommandRunResult
    {
        string Data { get; set; }
        ExitCode ExitCode { get; set; }
        string Message { get; set; }
    }
}
