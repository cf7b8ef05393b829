/*
 * Scope object for the using pattern. Dispose runs OnCommit if Commit was called inside the scope,
 * and OnRollback otherwise. For example, if the work throws before Commit, leaving the using block
 * runs OnRollback. The callbacks run at most once. There is no finalizer, so an instance that is
 * never disposed runs neither.
 */
using System;

namespace BribeTro
{
    public class Transactional : IDisposable
    {
        protected bool committed = false;

        private bool disposedValue = false; // To detect redundant calls
        /// <summary>
        /// No-op delegates let Dispose skip a null check, unless a caller assigns null.
        /// </summary>
        public Action OnRollback = delegate { };
        public Action OnCommit = delegate { };

        public void Commit()
        {
            committed = true;
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose state
                    if (committed)
                    {
                        OnCommit();
                    }
                    else
                    {
                        OnRollback();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
