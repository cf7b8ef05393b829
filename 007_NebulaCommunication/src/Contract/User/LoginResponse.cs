/*
 * Maps a login response: user details, the auth and refresh token pair, and a separate token under
 * "token". Two-factor is reported enabled exactly when that token is present.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
	public class LoginResponse
	{
		[JsonProperty(PropertyName = "user_id")]
		public string UserId { get; set; }

		[JsonProperty(PropertyName = "tokens")]
		public APITokens Tokens { get; set; }

		[JsonProperty(PropertyName = "email")]
		public string Email { get; set; }

		[JsonProperty(PropertyName = "display_name")]
		public string DisplayName { get; set; }

		[JsonProperty(PropertyName = "role")]
		public string Role { get; set; }

		[JsonProperty(PropertyName = "token")]
		public APIToken TwoFAToken { get; set; }

		[JsonIgnore]
		public bool IsTwoFAEnabled =>
			TwoFAToken != null;
	}
}
