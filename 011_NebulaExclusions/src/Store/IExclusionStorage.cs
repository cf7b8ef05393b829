/*
 * Etag and exclusion list, as cached by the store and passed to change subscribers.
 */
namespace NebulaExclusions.Store
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    using NebulaExclusions.DataContract;

    public interface IExclusionStorage
    {
        string Etag { get; set; }
        IEnumerable<Exclusion> Exclusions { get; set; }
    }
}
