using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Interface for subscribing to generated result events.
    /// </summary>
    public interface ISubscribeToResults
    {
        /// <summary>
        /// Get the result type subscriptions 
        /// </summary>
        IEnumerable<ResultType> Subscriptions { get; }

        /// <summary>
        /// Handle the event
        /// </summary>
        /// <param name="commandContext">The context of the existing command being handled when result was gathered, if there is one</param>
        /// <param name="resultType">The result type</param>
        /// <param name="jsonData">The destination for the result.</param>
        void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData);
    }
}
