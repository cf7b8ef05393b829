/*
 * Declares an asynchronous collect operation whose result is dynamically typed.
 */
using System.Threading.Tasks;

namespace EAEngine.Collectors
{
    interface ICollector
    {
        Task<dynamic> Collect();
    }
}
