namespace BribeTro
{
    /// <summary>
    /// Optional: check the Can properties before calling the matching action.
    /// </summary>
    public interface IEAInterruptablePlugin
    {
        /// <summary>
        /// Will tell the caller whether: 
        ///    a) the command is/was already running (commands.json).
        ///    b) context can be accepted right now (commands.json+PluginState).
        /// </summary>
        bool PreviewCommand(CommandContext context, out bool IsCurrentCommand, out bool ReadyToProcess);

        /// <summary>
        /// If ihere is a way to cancel a command
        /// </summary>
        bool CanCancel { get; }

        /// <summary>
        /// Cancel a particular command, or the current command
        /// </summary>
        /// <param name="commandToCancel">The command currently executing, or NULL if command finished</param>
        bool Cancel(CommandContext commandToCancel);

        /// <summary>
        /// If there is a way to pause a command
        /// </summary>
        bool CanPause { get; }

        /// <summary>
        /// Pause a running command
        /// </summary>
        /// <returns>TRUE if command is paused, FALSE if not</returns>
        bool Pause(CommandContext commandToPause);

        /// <summary>
        /// If a plugin has a paused command
        /// </summary>
        bool CanResume { get; }

        /// <summary>
        /// Resume a paused command
        /// </summary>
        /// <returns>TRUE if command is resumed, FALSE if not</returns>
        bool Resume(CommandContext commandToResume);
    }
}
