/*
 * Holds the current exclusions tag and saves a new tag with its exclusion list, publishing the
 * changes. It can republish the stored set, and Stop ends its work.
 */
using NebulaExclusions.DataContract;
using NebulaExclusions.Host;
using System.Collections.Generic;

namespace EAEngine.Exclusions
{
    public interface IHostExclusions : IRegisterExclusionSubscriptions
    {
        string CurrentEtag { get; }

        void SaveAndPublishChanges(string etag, IEnumerable<Exclusion> exclusions);
        void PublishExclusionStore();
        void Stop();
    }
}
