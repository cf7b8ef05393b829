using System;
using System.Threading.Tasks;
using EAControllerDomain;

namespace EAEngine
{
    /// <summary>
    /// Lets the host, in another AppDomain, wait for one of the engine's tasks.
    /// </summary>
    internal class TaskWaitable : MarshalByRefObject, ITaskWaitable
    {
        private readonly Task task;

        public TaskWaitable(Task task)
        {
            this.task = task;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A task that failed ends the wait with its exception.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            return task.Wait(milliseconds);
        }

        public void Wait()
        {
            task.Wait();
        }

        public bool IsCompleted => task.IsCompleted;

        public void Dispose()
        {
        }
    }
}
