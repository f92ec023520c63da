/*
 * Wraps an optional machine-wide named mutex whose name comes from a request id. It takes the
 * mutex during construction and records whether the caller had to wait and whether it ended up
 * owning it. Callers use Obtain, then ReleaseIfObtained, then Dispose, in that order.
 */
using System;
using System.Threading;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    public sealed class AppManagerMutex : IDisposable
    {
        private string mutexName;
        private Mutex mutex;
        private readonly MutexRequest request;

        public bool Waited { get; private set; }

        public bool Obtained { get; private set; }

        private AppManagerMutex(MutexRequest request)
        {
            // A null request yields an object that reports Obtained with no mutex behind it, so
            // ReleaseIfObtained and Dispose then do nothing.
            if (request == null)
            {
                mutexName = null;
                Waited = false;
                Obtained = true;
                return;
            }

            this.request = request;
            // The Global prefix puts the name in the machine-wide namespace, so processes in other
            // sessions that use the same id contend for it.
            this.mutexName = "Global\\TalmeRoApplicationManager-" + request.Id;
            // Passing true grants ownership immediately only when this call creates the mutex;
            // otherwise the call must wait for it.
            mutex = new Mutex(true, mutexName, out var createdNew);
            if (!createdNew)
            {
                Waited = true;
                try
                {
                    // Timeout is in seconds. checked makes an overflowing product throw
                    // OverflowException instead of wrapping; for example, 3,000,000 seconds times
                    // 1000 exceeds int range.
                    if (mutex.WaitOne(checked(request.Timeout * 1000)))
                    {
                        Obtained = true;
                    }
                    else
                    {
                        Obtained = false;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still passes ownership to this thread, so it counts as
                    // obtained.
                    Obtained = true;
                }
            }
            else
            {
                Obtained = true;
                Waited = false;
            }
        }

        public static AppManagerMutex Obtain(MutexRequest request)
        {
            return new AppManagerMutex(request);
        }

        public void ReleaseIfObtained()
        {
            if (Obtained)
            {
                mutex?.ReleaseMutex();
            }
        }

        public void Dispose()
        {
            mutex?.Dispose();
        }
    }
}
