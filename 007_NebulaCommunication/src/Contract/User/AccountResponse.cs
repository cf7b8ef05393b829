/*
 * Maps an account response from JSON: the account id and name, an account token, and the URI of an
 * endpoint installer.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
	public class AccountResponse
	{
		[JsonProperty(PropertyName = "id")]
		public string Id { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "account_token")]
		public string AccountToken { get; set; }

		[JsonProperty(PropertyName = "endpoint_installer_uri")]
		public string EndpointInstallerUri { get; set; }
	}
}
