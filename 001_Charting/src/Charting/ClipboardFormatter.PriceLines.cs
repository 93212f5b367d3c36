/*
 * Collects the horizontal line and ray drawings made for one instrument from the shared drawing
 * store and returns them as price lines, highest price first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flow.Terminal.Controls;

namespace Charting;

public static partial class ClipboardFormatter {
    /// <summary>The horizontal lines drawn on the instrument's charts, top price first.</summary>
    public static List<PriceLine> GetPriceLines(TradeManager host, Instrument instrument) {
        string sym = instrument.GetInfo().Sym, root = TradeManager.NormalizeSymbol(sym);
        // A drawing matches when its Root equals the normalized root or the raw symbol, ignoring
        // case; its price is its first point's, and a drawing without text is named after its
        // tool.
        return DrawingStore.GetInstance().GetDrawings()
            .Where(d => (d.Tool == DrawTool.HLine || d.Tool == DrawTool.HRay) && d.Pts.Count > 0
                && (string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase) || string.Equals(d.Root, sym, StringComparison.OrdinalIgnoreCase)))
            .Select(d => new PriceLine(string.IsNullOrWhiteSpace(d.Text) ? d.Tool.ToString() : d.Text, d.Pts[0].Px, d.Color))
            .OrderByDescending(line => line.Price)
            .ToList();
    }
}
