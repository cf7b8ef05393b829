using System;
using System.Threading.Tasks;

namespace EAControllerDomain.AgentTask
{
    /// <summary>
    /// ITaskWaitable over a Task, so the host can wait across AppDomains on work the engine runs.
    /// </summary>
    public class TaskWaitable : MarshalByRefObject, ITaskWaitable
    {
        private readonly Task _task;

        public TaskWaitable(Task task)
        {
            _task = task;
        }

        public bool Wait(int milliseconds)
        {
            return _task.Wait(milliseconds);
        }

        public void Wait()
        {
            _task.Wait();
        }

        public bool IsCompleted => _task.IsCompleted;

        public void Dispose()
        {
            // A task may only be disposed once it has ended.
            if (_task.IsCompleted)
            {
                _task.Dispose();
            }
        }
    }
}
