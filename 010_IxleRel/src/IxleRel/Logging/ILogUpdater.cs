namespace IxleRel.Logging
{
	/// <summary>
	/// Interface for any type of object that updates logging
	/// </summary>
	public interface ILogUpdater
	{
		/// <summary>
		/// Changes the logging pattern converters that is used in logging
		/// </summary>
		void SetLoggingPatternConverters();
	}
}
