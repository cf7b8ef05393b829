/*
 * Pairs the auth and refresh tokens, each read from its own JSON key.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
	public class APITokens
	{
		[JsonProperty(PropertyName = "auth_token")]
		public APIToken AuthToken { get; set; }

		[JsonProperty(PropertyName = "refresh_token")]
		public APIToken RefreshToken { get; set; }
	}
}
