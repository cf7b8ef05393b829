using EAEngine.Info;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Collectors
{
    /// <summary>
    /// Collector to look into the system registry database and capture certain registry keys along with their associated values
    /// </summary>
    public interface IRegistryCollector
    {
        /// <summary>
        /// The token lets a long registry scan be cancelled.
        /// </summary>
        Task<IEnumerable<RegistryKeyInfo>> Collect(IEnumerable<string> registryKeysToCollect, CancellationToken cancellationToken);
    }
}
