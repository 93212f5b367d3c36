namespace Flow.Protocol;

/// <summary>
/// Per-symbol tick size / $ per tick, keyed by root — read from ONE table so a query
/// can never surface a phantom (0, 0). The table is deliberately static.
/// </summary>
public static class ContractSpecs
{
    // Keyed by root. Values: (tick size, $ per tick).
    private static readonly Dictionary<string, (double Tick, double Value)> Specs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] = (0.25, 12.50), ["MES"] = (0.25, 1.25), ["NQ"] = (0.25, 5.00), ["MNQ"] = (0.25, 0.50),
        ["YM"] = (1.00, 5.00), ["MYM"] = (1.00, 0.50), ["RTY"] = (0.10, 5.00), ["M2K"] = (0.10, 0.50),
        ["GC"] = (0.10, 10.00), ["MGC"] = (0.10, 1.00), ["SI"] = (0.005, 25.00), ["SIL"] = (0.005, 5.00),
        ["HG"] = (0.0005, 12.50), ["PL"] = (0.10, 5.00),
        ["CL"] = (0.01, 10.00), ["MCL"] = (0.01, 1.00), ["NG"] = (0.001, 10.00),
        ["RB"] = (0.0001, 4.20), ["HO"] = (0.0001, 4.20),
        ["ZN"] = (0.015625, 15.625), ["ZB"] = (0.03125, 31.25), ["ZF"] = (0.0078125, 7.8125),
        ["ZT"] = (0.00390625, 7.8125), ["UB"] = (0.03125, 31.25),
        ["6E"] = (0.00005, 6.25), ["6J"] = (0.0000005, 6.25), ["6B"] = (0.0001, 6.25), ["6A"] = (0.00005, 5.00), ["6C"] = (0.00005, 5.00),
        ["ZC"] = (0.25, 12.50), ["ZS"] = (0.25, 12.50), ["ZW"] = (0.25, 12.50),
    };

    /// <summary>Bare root for a query: "/NQU5" / "NQU5" → "NQ".</summary>
    public static string Root(string sym)
    {
        var s = sym.Trim().ToUpperInvariant();
        // The search starts at index 1 so a leading slash is not treated as a separator. "/NQU5/X"
        // becomes "/NQU5", then "NQU5".
        int slash = s.IndexOf('/', 1);
        if (slash > 0) s = s.Substring(0, slash);
        s = s.TrimStart('/');
        // Only strip a futures month+year suffix (a CME month code + 1–2 digit year), NEVER a bare trailing
        // digit, so digit roots such as "6E" stay intact.
        var mm = System.Text.RegularExpressions.Regex.Match(s, @"^([A-Z0-9]+?)[FGHJKMNQUVXZ]\d{1,2}$");
        if (!mm.Success) return s;
        return mm.Groups[1].Value;
    }

    public static bool TryGet(string sym, out double tick, out double value)
    {
        if (Specs.TryGetValue(Root(sym), out var v)) { tick = v.Tick; value = v.Value; return true; }
        // On a miss both outputs are NaN, not 0, so a caller that ignores the return value cannot
        // treat them as real zero values.
        tick = value = double.NaN; return false;
    }

    /// <summary>Stamps the canonical tick/tick$ onto a symbol metadata record when its own are missing or
    /// wrong, so no consumer sees a phantom zero. <paramref name="si"/> with valid metadata is unchanged.</summary>
    public static SymbolInfo Sanitize(SymbolInfo si)
    {
        bool goodTick = si.TickSize > 0 && double.IsFinite(si.TickSize);
        bool goodValue = si.TickValue > 0 && double.IsFinite(si.TickValue);
        if (goodTick && goodValue) return si;
        if (!TryGet(si.Sym, out var tick, out var value))
            return si with { TickSize = goodTick ? si.TickSize : 0.01, TickValue = goodValue ? si.TickValue : 1d };
        // Only the invalid field is replaced; a valid field from the record wins over the table.
        return si with { TickSize = goodTick ? si.TickSize : tick, TickValue = goodValue ? si.TickValue : value };
    }
}
