namespace EAEngine.Pipes
{
    /// <summary>
    /// Interface for a License Pipe.
    /// </summary>
    internal interface ILicensePipe
    {
        /// <summary>
        /// Start the license pipe
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the license pipe
        /// </summary>
        void Stop();
    }
}
