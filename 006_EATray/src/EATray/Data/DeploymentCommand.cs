using Newtonsoft.Json;

namespace EATray.Data
{
    /// <summary>
    /// Sent with command.cancel to end the deployment wait and deploy at once.
    /// </summary>
    public class DeploymentCommand
    {
        [JsonProperty("start_patch_deployment_now")]
        public bool StartPatchDeploymentNow { get; set; }
    }
}
