/*
 * Plain data holder for one snapshot of run time and success counts, overall and per server. It
 * has no logic, so the totals and the per-server list agree only if the code that fills them keeps
 * them consistent.
 */
using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class RuntimeStatisticsSnapshot
    {
        internal TimeSpan ActiveTime;
        internal int SuccessCount;
        internal double AveragePerServerPerHour;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        internal List<ServerRuntimeStatistic> Servers = new List<ServerRuntimeStatistic>();
    }

    internal sealed class ServerRuntimeStatistic
    {
        internal string Server;
        internal int SuccessCount;
        internal double HourlyAverage;
    }
}
