using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
	/// <summary>
	/// Fields are public rather than properties, and Json.NET serializes them as named.
	/// </summary>
	public class NebulaJob
	{
		/// <summary>
		/// Job Id (GUID)
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		public string Id;

		/// <summary>
		/// Current status of the job
		/// </summary>
		[JsonProperty(PropertyName = "state")]
		public JobStatus Status;

		/// <summary>
		/// The command name that will be received.
		/// </summary>
		[JsonProperty(PropertyName = "command")]
		public string Command;

		/// <summary>
		/// The command data that will be received.
		/// </summary>
		[JsonProperty(PropertyName = "data")]
		public string Data;
	}
}
