using System;

namespace EAControllerDomain
{
    /// <summary>
    /// Interface for a waitable task.
    /// </summary>
    public interface ITaskWaitable : IDisposable
    {
        /// <summary>
        /// Wait for a task to complete, up to a timeout.
        /// </summary>
        /// <param name="milliseconds">Timeout.</param>
        /// <returns>True if the task has completed, false if the wait timed out.</returns>
        bool Wait(int milliseconds);

        /// <summary>
        /// Wait for a task to complete, indefinitely.
        /// Should only be used for testing, since this API is most vulnerable to a hang.
        /// </summary>
        void Wait();

        /// <summary>
        /// Task is completed?
        /// </summary>
        bool IsCompleted { get; }
    }
}
