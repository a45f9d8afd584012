/*
 * A thread-safe sequence source: Next increments under a lock and returns the new value, so the
 * first call returns 1.
 */
using System;

namespace MinoVel.Infrastructure.Driver.Stat
{
    public class Counter
    {
        private object Locker = new Object();

        private ulong cnt = 0;

        public ulong Next()
        {
            lock (Locker)
            {
                cnt++;
                return cnt;
            }
        }
    }
}
