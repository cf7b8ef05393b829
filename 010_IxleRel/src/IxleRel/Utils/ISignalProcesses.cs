namespace IxleRel.Utils
{
	/// <summary>
	/// Provides a mechanism to signal multiple processes that something is done processing allowing for the
	/// triggering event to wrap up its operations and finish in an orderly fashion.
	/// </summary>
	public interface ISignalProcesses : System.IDisposable
	{
		/// <summary>
		/// Are all processes signalling that they are finished processing.
		/// </summary>
		bool IsSignalled { get; }

		/// <summary>
		/// Signal that all the processes have finished emptying the data buffers.
		/// </summary>
		void Signal();

		/// <summary>
		/// Reset the signal.
		/// </summary>
		void Reset();
	}
}
