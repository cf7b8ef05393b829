/*
 * Carries the exclusions etag read from the JSON key exclusions_etag.
 */
using EAEngine.Conditions;
using EAEngine.Http;
using log4net;
using Newtonsoft.Json;
using NodaTime;
using System.Net.Http;

namespace EAEngine.Exclusions
{
    public class ExclusionsRefreshData
    {
        [JsonProperty("exclusions_etag")]
        public string ExclusionEtag { get; set; }
    }
}
