using System;
using System.Collections.Generic;
using Flow.Terminal.Controls;

namespace Charting {
    /// <summary>A chart point: time in Unix milliseconds and price.</summary>
    public readonly record struct DPoint(long Ts, double Px);

    /// <summary>One drawing on a chart; saved by <see cref="DrawingStore"/>.</summary>
    public sealed class ChartDrawing {
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        /// <summary>Symbol root the drawing belongs to.</summary>
        public string Root { get; set; } = string.Empty;
        public DrawTool Tool { get; set; }
        public string Color { get; set; } = string.Empty;
        public double Width { get; set; } = 1.5;
        public List<DPoint> Pts { get; set; } = new();
        /// <summary>Stop and target prices of a long/short planner.</summary>
        public double Stop { get; set; }
        public double Target { get; set; }
        public int Qty { get; set; } = 1;
        public string Text { get; set; }
    }
}
