using System;

namespace Analysis
{
    /// <summary>One OHLCV bar; Time in Unix milliseconds. A class, so a resample can grow the bar it holds.</summary>
    public sealed class Bar
    {
        public long Time { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
    }

    /// <summary>
    /// A run of bars on one side of the trend level: from StartIndex to EndIndex, its extreme (the high of an up
    /// swing, the low of a down swing) at PeakIndex, measured from the trend level where it began.
    /// </summary>
    public sealed class Swing
    {
        private readonly int _direction, _start, _end, _peak;

        public Swing(int direction, int startIndex, int endIndex, int peakIndex, double extremePrice, double reference, bool isClosed)
        {
            _direction = direction;
            _start = startIndex;
            _end = endIndex;
            _peak = peakIndex;
            ExtremePrice = extremePrice;
            Reference = reference;
            IsClosed = isClosed;
        }

        public double ExtremePrice { get; }
        /// <summary>The trend level at the swing's start; NaN when there was none.</summary>
        public double Reference { get; }
        /// <summary>The swing has ended: the close crossed to the other side.</summary>
        public bool IsClosed { get; }
        public bool IsDone => IsClosed;
        /// <summary>Bars in the swing.</summary>
        public int Duration => _end - _start + 1;
        /// <summary>The move from the reference to the extreme as a fraction of the reference.</summary>
        public double Size => _direction * (ExtremePrice - Reference) / Reference;

        public int Direction() => _direction;
        public int StartIndex() => _start;
        public int EndIndex() => _end;
        public int PeakIndex() => _peak;
        public int Length() => Duration;
        public bool IsConfirmed() => IsClosed;
        public double Price() => ExtremePrice;
        public double Strength() => Size;
        /// <summary>The move from the reference to the extreme in price.</summary>
        public double Extent() => _direction * (ExtremePrice - Reference);
    }

    /// <summary>
    /// A zone where swings ended: From is the edge nearer the price it was found from, To the farther one;
    /// Count swings, Density their share of the sample. Vital marks a zone of swing extremes (range cluster).
    /// </summary>
    public sealed record ClusterLevel(int Direction, double From, double To, int Count, double Density, bool Vital)
    {
        public int Dir => Direction;
        public double Price => From;
        public double Upper => Math.Max(From, To);
        public double Lower => Math.Min(From, To);
    }
}
