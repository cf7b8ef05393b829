/*
 * Maps an installers response: a tool URL plus two string-to-string maps of installers, one under
 * "direct" and one under "shareable", each as the JSON supplies them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
	public class OnDemandInstallersResponse
	{
		[JsonProperty(PropertyName = "installers")]
		public OnDemandInstallers Installers { get; set; }

		[JsonProperty(PropertyName = "dnd_tool_url")]
		public string DndToolUrl { get; set; }
	}

	public class OnDemandInstallers
	{
		[JsonProperty(PropertyName = "direct")]
		public Dictionary<string, string> Direct { get; set; }

		[JsonProperty(PropertyName = "shareable")]
		public Dictionary<string, string> Shareable { get; set; }
	}
}
