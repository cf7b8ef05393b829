using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EAEngine.Conditions
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Starts the tasks not started yet and waits for all of them, up to the timeout; true
        /// when all finished in time.
        /// </summary>
        public static bool WaitAll(this IEnumerable<Task> tasks, int millisecondsTimeout)
        {
            var list = tasks.ToList();
            foreach (var task in list.Where(t => t.Status == TaskStatus.Created))
            {
                task.Start();
            }
            return Task.WaitAll(list.ToArray(), millisecondsTimeout);
        }
    }
}
