/*
 * Abstract base for scan metadata, with nested sourceDetails and scanOptions types describing the
 * scan that produced it. No property carries a JsonProperty, so Json.NET uses the C# names as they
 * are. Subclasses supply the abstract method that chooses which object is actually handed on.
 */
using System;

namespace BribeTro
{
    public abstract class PluginMetadata
    {
        // generic SDK metadata
        public virtual string applicationVersion { get; set; }
        public virtual string componentsUpdatePackageVersion { get; set; }
        public virtual string cpu { get; set; }
        public virtual string dbSDKUpdatePackageVersion { get; set; }
        public virtual DateTime detectionDateTime { get; set; }
        public virtual string fileSystem { get; set; }
        public virtual int filesDetected { get; set; }
        public virtual int foldersDetected { get; set; }
        public virtual bool isUserAdmin { get; set; }
        public virtual string licenseState { get; set; }
        public virtual string loggedOnUserName { get; set; }
        public virtual int modulesDetected { get; set; }
        public virtual string os { get; set; }
        public virtual int processesDetected { get; set; }
        public virtual int registryDataDetected { get; set; }
        public virtual int registryKeysDetected { get; set; }
        public virtual int registryValuesDetected { get; set; }
        public virtual string schemaVersion { get; set; }
        /// <summary>
        /// sourceDetails is the only property that is not virtual, so subclasses cannot override it
        /// the way they can the rest.
        /// </summary>
        public sourceDetails sourceDetails { get; set; }

        /// <summary>
        /// Each subclass returns the object to send. The base class never calls this itself.
        /// </summary>
        public abstract object GetDataForNebula();
    }

    public class sourceDetails
    {
        public int objectsScanned { get; set; }
        public int scanDurationSecs { get; set; }
        public scanOptions scanOptions { get; set; }
        public string scanResult { get; set; }
        public string type { get; set; }
    }

    public class scanOptions
    {
        public bool scanArchives { get; set; }
        public bool scanFileSystem { get; set; }
        public bool scanMemoryObjects { get; set; }
        public bool scanPUMs { get; set; }
        public bool scanPUPs { get; set; }
        /// <summary>
        /// scanRookits keeps its spelling, which is also its JSON key.
        /// </summary>
        public bool scanRookits { get; set; }

        public bool scanStartupAndRegistry { get; set; }
        public string scanType { get; set; }
        public bool useHeuristics { get; set; }
    }
}
