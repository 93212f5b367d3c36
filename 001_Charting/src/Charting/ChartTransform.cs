/*
 * Holds one chart's coordinate mappings (time to x, price to y, and back), its bounds, instrument,
 * bar interval and bar width, all fixed when it is built. The getters only return what was stored,
 * so every drawing tool that receives the same transform converts points with the same mapping.
 */
using System;
using Avalonia;

namespace Charting {
    /// <summary>A chart's mapping between time/price and screen, as drawn last; handed to the drawing tools.</summary>
    public sealed class ChartTransform {
        private readonly Func<long, double> timeToX;
        private readonly Func<double, double> priceToY;
        private readonly Func<double, long> xToTime;
        private readonly Func<double, double> yToPrice;
        private readonly Rect bounds;
        private readonly Instrument instrument;
        private readonly long interval;
        private readonly double tickSize;

        /// <summary>
        /// Arguments are stored as given, without checks; a null delegate is kept and throws only
        /// when a caller invokes it.
        /// </summary>
        public ChartTransform(Func<long, double> timeToX, Func<double, double> priceToY, Func<double, long> xToTime, Func<double, double> yToPrice, Rect bounds, Instrument instrument, long interval, double tickSize) {
            this.timeToX = timeToX;
            this.priceToY = priceToY;
            this.xToTime = xToTime;
            this.yToPrice = yToPrice;
            this.bounds = bounds;
            this.instrument = instrument;
            this.interval = interval;
            this.tickSize = tickSize;
        }

        /// <summary>
        /// These return the delegates themselves rather than results, so a tool can convert any
        /// number of points.
        /// </summary>
        public Func<long, double> GetTimeToX() => timeToX;
        public Func<double, double> GetPriceToY() => priceToY;
        public Func<double, long> GetXToTime() => xToTime;
        public Func<double, double> GetYToPrice() => yToPrice;
        public Rect GetBounds() => bounds;
        public Instrument GetInstrument() => instrument;
        /// <summary>Bar interval in milliseconds.</summary>
        public long GetInterval() => interval;
        /// <summary>Width of one bar (a tick of the time axis) in pixels.</summary>
        public double GetTickSize() => tickSize;
    }
}
