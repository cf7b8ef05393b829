/*
 * Thin static wrappers over the Task API. Every Run overload starts its delegate with the
 * LongRunning option, which lets the scheduler use a dedicated thread rather than a pool thread.
 * The overloads that take a token run on the current scheduler. The timed WhenAll lets callers
 * gather results without waiting on tasks that overrun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Conditions
{
    public class TaskSupport
    {
        public static Task Run(Action action)
        {
            return Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);
        }

        public static Task<T> Run<T>(Func<T> func)
        {
            return Task.Factory.StartNew(func, TaskCreationOptions.LongRunning);
        }

        public static Task Run(Action action, CancellationToken cancelToken)
        {
            // Passing TaskScheduler.Current means that a call made from inside a task running on a
            // custom scheduler queues the new task on that same scheduler, not on the default one.
            return Task.Factory.StartNew(action, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        public static Task<T> Run<T>(Func<T> func, CancellationToken cancelToken)
        {
            return Task.Factory.StartNew(func, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        public static Task WhenAll(IEnumerable<Task> tasks)
        {
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Races each task against one shared delay and keeps only the tasks that win. For example,
        /// with three tasks and a 5 s timeout where one needs 10 s, the result holds the two
        /// finished values, in input order, and the slow task keeps running unobserved. A task that
        /// faults before the timeout still wins its race, so the final WhenAll rethrows its
        /// exception.
        /// </summary>
        public static async Task<TResult[]> WhenAll<TResult>(IEnumerable<Task<TResult>> tasks, TimeSpan timeout)
        {
            Task<TResult> timeoutTask = Task.Delay(timeout).ContinueWith(_ => default(TResult));
            Task<TResult>[] completed = await Task
                .WhenAll(tasks.Select(task => Task.WhenAny(task, timeoutTask)));
            // The timeout task is removed by reference, so a task that finishes with
            // default(TResult) is still kept as a real result.
            Task<TResult>[] successfullyCompleted = completed.Where(task => task != timeoutTask).ToArray();
            return await Task.WhenAll(successfullyCompleted);
        }

        public static void WaitAll(IEnumerable<Task> tasks, CancellationToken cancelToken)
        {
            Task.WaitAll(tasks.ToArray(), cancelToken);
        }

        /// <summary>
        /// The timeout is in milliseconds, and a cancelled token ends the wait with an
        /// OperationCanceledException.
        /// </summary>
        public static void WaitAll(IEnumerable<Task> tasks, int timeout, CancellationToken cancelToken)
        {
            Task.WaitAll(tasks.ToArray(), timeout, cancelToken);
        }

        public static Task<T> FromResult<T>(T value)
        {
            return Task.FromResult<T>(value);
        }
    }
}
