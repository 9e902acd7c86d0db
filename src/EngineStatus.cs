using System;
using System.Collections.Generic;
using System.Text;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// One account engine's status as shown on its dashboard. The engine publishes a Clone only
    /// when CreateSignature changes, so every field must be part of the signature.
    /// </summary>
    internal sealed class EngineStatus
    {
        internal string Connection = "연결 안 됨";
        internal string RunState = "중지됨";
        internal string NextRun = "-";
        internal long NextRunUtcTicks;
        internal string Round = "-";
        internal string SuccessCount = "0회";
        internal string Alert = "삭제·사라짐 감지 없음";
        internal string PublicIp = "-";
        internal string VpnServer = "-";
        internal long PremiumLastCheckedUtcTicks;
        internal long PremiumRemainingUntilKoreaTicks;
        internal List<ServerCounter> ServerCounts = new List<ServerCounter>();

        /// <summary>
        /// Copies every field and each counter, so later engine changes do not reach a snapshot
        /// already handed to the window.
        /// </summary>
        internal EngineStatus Clone()
        {
            EngineStatus copy = (EngineStatus)MemberwiseClone();
            copy.ServerCounts = new List<ServerCounter>();
            if (ServerCounts != null)
            {
                for (int index = 0; index < ServerCounts.Count; index++)
                {
                    copy.ServerCounts.Add(ServerCounts[index] == null ? null : ServerCounts[index].Clone());
                }
            }
            return copy;
        }

        /// <summary>
        /// Fields are joined with 0x1F and counters with 0x1E, the same separators as the
        /// dashboard's server list signature.
        /// </summary>
        internal string CreateSignature()
        {
            var builder = new StringBuilder(256);
            builder.Append(Connection).Append('\x1F')
                .Append(RunState).Append('\x1F')
                .Append(NextRun).Append('\x1F')
                .Append(NextRunUtcTicks).Append('\x1F')
                .Append(Round).Append('\x1F')
                .Append(SuccessCount).Append('\x1F')
                .Append(Alert).Append('\x1F')
                .Append(PublicIp).Append('\x1F')
                .Append(VpnServer).Append('\x1F')
                .Append(PremiumLastCheckedUtcTicks).Append('\x1F')
                .Append(PremiumRemainingUntilKoreaTicks).Append('\x1E');
            if (ServerCounts != null)
            {
                for (int index = 0; index < ServerCounts.Count; index++)
                {
                    ServerCounter counter = ServerCounts[index];
                    if (counter == null)
                    {
                        builder.Append('\x1E');
                        continue;
                    }
                    builder.Append(counter.Game).Append('\x1F')
                        .Append(counter.Server).Append('\x1F')
                        .Append(counter.Count).Append('\x1F')
                        .Append(counter.ExpectedPerHour).Append('\x1F')
                        .Append(counter.State).Append('\x1F')
                        .Append(counter.Premium).Append('\x1F')
                        .Append(counter.HiddenAt).Append('\x1E');
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// One row of the dashboard server list. A negative ExpectedPerHour means not measured yet.
    /// </summary>
    internal sealed class ServerCounter
    {
        internal string Game = "-";
        internal string Server = "";
        internal int Count;
        internal int ExpectedPerHour = -1;
        internal string State = "정상";
        internal string Premium = "-";
        internal string HiddenAt = "-";

        internal ServerCounter Clone()
        {
            return (ServerCounter)MemberwiseClone();
        }
    }
}
