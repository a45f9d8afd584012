/*
 * Byte counters split into running totals and temporary values, where NullingTemporaryValues
 * resets the temporary ones and LastTimeNulling gives the time of that reset.
 */
using System;

namespace UdpTransport.Statistic
{
    public interface IStatistic
    {
        DateTime LastTimeNulling { get; }

        void NullingTemporaryValues();

        long TemporaryBytesReceived { get; }
        long TemporaryBytesSended { get; }
        long TotalBytesReceived { get; }
        long TotalBytesSended { get; }
    }
}
