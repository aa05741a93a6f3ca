using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// a critical section, entered and left by one thread at a time
    /// </summary>
    public class PrxCriticalSection
    {
        private readonly object lock_ = new object();

        public void Enter()
        {
            // Monitor is reentrant, so the same thread may enter again and must leave as often;
            // Leave from a thread not holding it throws SynchronizationLockException.
            Monitor.Enter(lock_);
        }
        public void Leave()
        {
            Monitor.Exit(lock_);
        }
    }

    /// <summary>
    /// holds a critical section from construction until Dispose
    /// </summary>
    public sealed class SimpleLock : IDisposable
    {
        private readonly PrxCriticalSection crit_;
        private bool held_;

        public SimpleLock(ref PrxCriticalSection crit, bool enter)
        {
            crit_ = crit;
            if (enter)
            {
                crit_.Enter();
                held_ = true;
            }
        }
        public void Dispose()
        {
            // held_ makes a second Dispose do nothing.
            if (held_)
            {
                held_ = false;
                crit_.Leave();
            }
        }
    }
}
