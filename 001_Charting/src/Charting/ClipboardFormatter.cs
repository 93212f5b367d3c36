/*
 * Builds a plain-text block for one symbol. It writes fixed header lines from the string table,
 * with one line holding the symbol and the current local time, then three lines for each price
 * line. Each price is formatted in the invariant culture, and each colour is reduced to bare hex
 * digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using K = App.Resources.StringTable;

namespace Charting;

/// <summary>Writes the price lines of a symbol as text.</summary>
public static partial class ClipboardFormatter {
    public static string Format(string symbol, IReadOnlyList<PriceLine> rows) {
        var current = CultureInfo.InvariantCulture;
        var builder = new StringBuilder();
        builder.AppendLine(K.Rl());
        builder.AppendLine(K.RM() + symbol + K.Rm() + DateTime.Now.ToString(K.lD()) + K.RN());
        builder.AppendLine(K.Rn() + symbol + K.RO());
        builder.AppendLine(K.Ro());
        builder.AppendLine(K.RP());
        builder.AppendLine(K.Rp());
        builder.AppendLine(K.RQ());
        builder.AppendLine(K.Rq());
        foreach (var item in rows) {
            // The same formatted price is used twice on each line below. The leading '#' is
            // removed from the colour, and an absent '#' is left alone.
            string value = item.Price.ToString(K.mN(), current), color = item.Color.TrimStart('#');
            // Eight hex digits lose their first two, leaving six; for example FF1E90FF becomes
            // 1E90FF.
            if (color.Length == 8) color = color[2..];
            string kind = item.Name.Replace(K.cm(), K.RR());
            builder.AppendLine(K.Rr() + value + K.RS() + value + K.Rs() + color + K.RT());
            builder.AppendLine(K.Rt());
            builder.AppendLine(K.RU() + value + K.Ru() + kind + K.Ct() + value + K.RV() + color + K.Rv());
        }
        return builder.ToString();
    }

    /// <summary>A named price level with its colour.</summary>
    public sealed record PriceLine(string Name, double Price, string Color);
}
