/*
 * Extension methods that run a delegate on an object only if it is a T. Otherwise they log at
 * Debug and return a default. The Execute forms hide a mismatch. The TryExecute forms report it as
 * false, which lets callers tell "not supported" apart from a call that really returned the
 * default.
 */
using log4net;
using System;

namespace BribeTro
{
    public static class InterfaceWrapper
    {
        public static TResult Execute<T, TResult>(
            this object target, ILog log, Func<T, TResult> call)
        {
            // A null target fails the is-check and takes the logging branch. The log must
            // therefore be non-null whenever the target may not match.
            if (target is T)
            {
                return call((T)target);
            }
            else
            {
                // For example, with TResult int, a target that is not a T returns 0, which looks
                // the same as a genuine 0 result.
                log.Debug(string.Format("{0} does not support {1}", target, typeof(T)));
                return default(TResult);
            }
        }

        public static void Execute<T>(
            this object target, ILog log, Action<T> call)
        {
            if (target is T)
            {
                call((T)target);
                return;
            }
            else
            {
                log.Debug(string.Format("{0} does not support {1}", target, typeof(T)));
            }
        }

        public static bool TryExecute<T, TResult>(
            this object target, ILog log, Func<T, TResult> call, out TResult result)
        {
            // Exceptions thrown by call propagate to the caller. Only a type mismatch produces
            // false.
            if (target is T)
            {
                result = call((T)target);
                return true;
            }
            else
            {
                log.Debug(string.Format("{0} does not support {1}", target, typeof(T)));
                result = default(TResult);
                return false;
            }
        }

        public static bool TryExecute<T>(
            this object target, ILog log, Action<T> call)
        {
            if (target is T)
            {
                call((T)target);
                return true;
            }
            else
            {
                log.Debug(string.Format("{0} does not support {1}", target, typeof(T)));
                return false;
            }
        }
    }
}
