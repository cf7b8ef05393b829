/*
 * Holds a JSON-mapped API token and its expiry; it counts as valid only before expiry and when
 * non-blank.
 */
using Newtonsoft.Json;
using System;

namespace NebulaCommunication.Contract
{
	public class APIToken
	{
		[JsonProperty(PropertyName = "token")]
		public string Token { get; set; }

		[JsonProperty(PropertyName = "expiration")]
		public DateTime Expiration { get; set; }

		public bool IsValid()
		{
			lock (this)
				return DateTime.UtcNow < Expiration && !string.IsNullOrWhiteSpace(Token);
		}
	}
}
