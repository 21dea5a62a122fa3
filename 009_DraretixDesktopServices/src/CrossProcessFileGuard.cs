using System;
using System.Threading;

namespace Draretix.Desktop.Services
{
    /// <summary>
    /// An implementation of a file system mutex that can be used across multiple processes.
    /// </summary>
    public class CrossProcessFileGuard : IDisposable
    {
        /// <summary>
        /// The named mutex is always taken first and the local lock second, in both overloads, so
        /// callers within this process cannot lock in opposite orders.
        /// </summary>
        private readonly Mutex _mutex;
        private readonly object _localLock = new();

        /// <summary>
        /// Construct a new CrossProcessFileGuard
        /// </summary>
        /// <param name="name">Name of underlying file system mutex</param>
        public CrossProcessFileGuard(string name)
        {
            // The "Global\\" prefix makes the mutex visible to processes in every session on the
            // machine. Passing false means constructing the guard does not take ownership.
            _mutex = new(false, "Global\\Draretix_" + name);
        }

        /// <summary>
        /// Begin an operation on the resource. Ensure local and cross-process access are guarded.
        /// </summary>
        public void Execute(Action action)
        {
            try
            {
                // Mutex ownership belongs to the thread that waited, so ReleaseMutex must run on
                // that same thread. The action therefore has to finish synchronously.
                _mutex.WaitOne();
                lock (_localLock)
                {
                    action();
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Begin an operation on the resource. Ensure local and cross-process access are guarded. 
        /// </summary>
        public T Execute<T>(Func<T> func)
        {
            try
            {
                _mutex.WaitOne();
                lock (_localLock)
                {
                    return func();
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            _mutex.Dispose();
        }
    }
}
