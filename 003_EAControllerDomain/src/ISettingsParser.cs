namespace EAControllerDomain
{
    /// <summary>
    /// Reads the arguments the engine is configured with, as passed to Configure; Exists and
    /// ExistsWithAssignment differ only when an argument is given without a value, and GetArgValue
    /// returns null when the argument is absent.
    /// </summary>
    public interface ISettingsParser
    {
        /// <summary>
        /// Gets a value determining whether the given argument is spesified in the arguments collection or not.
        /// </summary>
        /// <param name="arg">The argument to check for.</param>
        /// <returns>True if the argument is spesified, else false.</returns>
        bool Exists(string arg);

        /// <summary>
        /// Gets a value determining whether the given argument is spesified with an assigned value in the arguments collection or not.
        /// </summary>
        /// <param name="arg">The argument to check for.</param>
        /// <returns>True if the argument is spesified and has a value, else false.</returns>
        bool ExistsWithAssignment(string arg);

        /// <summary>
        /// Gets the argument value if exists, else returns null.
        /// </summary>
        /// <param name="arg">The argument value to get.</param>
        /// <returns>the value of the given argument, else null.</returns>
        string GetArgValue(string arg);

        /// <summary>
        /// Gets all parsed settings from args.
        /// </summary>
        string[] Settings { get; }

    }
}
