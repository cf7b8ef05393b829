using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Extensions
{
    /// <summary>
    /// A lock for async code. It is re-entrant within one async flow: a method holding it may
    /// await another that takes it again. Each AcquireAsync is paired with one Release.
    /// </summary>
    internal sealed class AsyncLock
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private readonly AsyncLocal<StrongBox<int>> depth = new AsyncLocal<StrongBox<int>>();

        /// <summary>
        /// Not an async method, so the hold it records flows on to the caller and its callees.
        /// </summary>
        public Task AcquireAsync(CancellationToken cancellationToken)
        {
            var held = depth.Value;
            if (held != null && held.Value > 0)
            {
                held.Value++;
                return Task.CompletedTask;
            }
            var box = new StrongBox<int>(1);
            depth.Value = box;
            return semaphore.WaitAsync(cancellationToken).ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion)
                {
                    box.Value = 0;
                }
                return t;
            }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
        }

        public void Release()
        {
            var held = depth.Value;
            if (held == null || held.Value <= 0)
            {
                throw new SynchronizationLockException("AsyncLock released without being held.");
            }
            if (--held.Value == 0)
            {
                semaphore.Release();
            }
        }
    }
}
