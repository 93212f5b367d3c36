using System;

namespace App.Controls;

/// <summary>Implied-volatility history of a symbol: one sample per reading, oldest first.</summary>
public static class VolHistory
{
    /// <summary>
    /// One reading: at-the-money call and put volatility, their skew (put less call) and where each
    /// volatility ranks within the history so far, in percent.
    /// </summary>
    public sealed record Sample(DateTime Time, double Call, double Put, double SkewValue, double CallPercentile, double PutPercentile)
    {
        /// <summary>Unix milliseconds.</summary>
        public long Timestamp() => new DateTimeOffset(DateTime.SpecifyKind(Time, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        public double CallIv() => Call;
        public double PutIv() => Put;
        public double Skew() => SkewValue;
        public double CallIvPercentile() => CallPercentile;
        public double PutIvPercentile() => PutPercentile;
    }
}
