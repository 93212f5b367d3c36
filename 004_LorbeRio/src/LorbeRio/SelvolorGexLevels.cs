/*
 * Draws a futures chart's options-derived levels (call wall, put wall, gamma flip, vol trigger,
 * max pain) by taking cash-market levels from GexLevelsClient and scaling them onto the chart's
 * price axis. OnInitialize subscribes to final-layer drawing and to the client's change event, so
 * new data only triggers a redraw. OnCalculate keeps the latest close in _last and requests a
 * redraw at most every five seconds. OnRender resolves the chart root, underlying and key, fetches
 * levels and a scale, and picks a multiplier. It then draws each enabled level with its own line
 * style and a label moved out of the way of earlier labels, and ends with a status line.
 */
using Analysis;
using App.Text;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace LorbeRio;

[DisplayName("SELVOLOR GEX Levels")]
[Category("SELVOLOR")]
public sealed class SelvolorGexLevels : Indicator
{
    /// <summary>
    /// Fixed colors for the gamma flip and vol trigger rows; unlike fill and faint they do not
    /// change with the chart background.
    /// </summary>
    private static readonly Color Warn = Color.FromArgb(0xF5, 0xB8, 0x3D);
    private static readonly Color Accent = Color.FromArgb(0x8E, 0x7C, 0xF0);

    string _und = StringTable.GetText038(), _key = StringTable.GetText038(), _vendor = StringTable.GetText106();
    bool _cw = true, _pw = true, _gf = true, _vt = true, _mp = true, _status = true, _labelCash = true;
    /// <summary>
    /// Percent opacity, kept in 10..100 by the setter; WithOpacity turns it into an alpha channel.
    /// </summary>
    int _opacity = 100;

    /// <summary>
    /// Close of the newest bar, written by OnCalculate and read by OnRender as the numerator of the
    /// fallback scale; it stays 0 until a positive close is seen.
    /// </summary>
    private double _last;
    private RenderFont _font, _small;
    /// <summary>
    /// Throttle stamp for OnCalculate; its default of DateTime.MinValue makes the first call
    /// redraw.
    /// </summary>
    private DateTime _lastPoke;

    [Display(Name = "Underlying (blank = auto)", GroupName = "1. Data", Order = 0, Description = "Options underlying for this chart. Blank: NQ/MNQ = QQQ, ES/MES = SPY, GC/MGC = GLD, SI/SIL = SLV.")]
    public string Underlying
    {
        get => _und;
        set { _und = (value ?? StringTable.GetText038()).Trim().ToUpperInvariant(); RedrawChart(); }
    }

    [Display(Name = "GEX-Levels key (blank = terminal's)", GroupName = "1. Data", Order = 1, Description = "Blank reads the key saved in SELVOLOR TERMINAL SETTINGS on this PC.")]
    public string LicenseKey { get => _key; set { _key = (value ?? StringTable.GetText038()).Trim(); RedrawChart(); } }

    [Display(Name = "Vendor roots (vendor=root)", GroupName = "1. Data", Order = 2)]
    public string VendorRoots { get => _vendor; set { _vendor = value ?? StringTable.GetText038(); RedrawChart(); } }

    [Display(Name = "Call wall", GroupName = "2. Levels", Order = 0)]
    public bool ShowCallWall { get => _cw; set { _cw = value; RedrawChart(); } }

    [Display(Name = "Put wall", GroupName = "2. Levels", Order = 1)]
    public bool ShowPutWall { get => _pw; set { _pw = value; RedrawChart(); } }

    [Display(Name = "Gamma flip", GroupName = "2. Levels", Order = 2)]
    public bool ShowFlip { get => _gf; set { _gf = value; RedrawChart(); } }

    [Display(Name = "Vol trigger", GroupName = "2. Levels", Order = 3)]
    public bool ShowVolTrigger { get => _vt; set { _vt = value; RedrawChart(); } }

    [Display(Name = "Max pain", GroupName = "2. Levels", Order = 4)]
    public bool ShowMaxPain { get => _mp; set { _mp = value; RedrawChart(); } }

    [Display(Name = "Show cash price in label", GroupName = "3. Display", Order = 0)]
    public bool LabelCash { get => _labelCash; set { _labelCash = value; RedrawChart(); } }

    [Display(Name = "Status line", GroupName = "3. Display", Order = 1)]
    public bool ShowStatus { get => _status; set { _status = value; RedrawChart(); } }

    [Display(Name = "Opacity (%)", GroupName = "3. Display", Order = 2)]
    [Range(10, 100)]
    public int Opacity { get => _opacity; set { _opacity = Math.Clamp(value, 10, 100); RedrawChart(); } }

    public SelvolorGexLevels() : base(true)
    {
        EnableCustomDrawing = true;
        DenyToChangePanel = true;
        DrawAbovePrice = true;
        // The default data series is hidden because everything is drawn in OnRender.
        if (DataSeries.Count > 0 && DataSeries[0] is ValueDataSeries line)
        {
            line.IsHidden = true;
            line.VisualType = VisualMode.Hide;
        }
    }

    protected override void OnInitialize()
    {
        SubscribeToDrawingEvents(DrawingLayouts.Final);
        // Paired with the removal in OnDispose so the client stops calling back into a disposed
        // indicator.
        GexLevelsClient.AddChangedHandler(OnFeed);
    }

    protected override void OnDispose() => GexLevelsClient.RemoveChangedHandler(OnFeed);

    private void OnFeed() { try { RedrawChart(); } catch { } }

    protected override void OnCalculate(int bar, decimal value)
    {
        // Only the last bar (CurrentBar - 1) is processed; historical bars are skipped.
        if (bar != CurrentBar - 1) return;
        var c = GetCandle(bar);
        if (c != null && c.Close > 0) _last = (double)c.Close;
        // Redraw at most every few seconds so an aging stamp updates without waiting for a zoom.
        if (DateTime.UtcNow - _lastPoke > TimeSpan.FromSeconds(5)) { _lastPoke = DateTime.UtcNow; RedrawChart(); }
    }

    /// <summary>
    /// Takes the security code, or the instrument name when that is empty, and normalizes it and
    /// strips the contract code. It then checks the comma-separated vendor=root pairs, and the
    /// first pair whose left side matches case-insensitively wins. For example, with pairs
    /// "ABC=XYZ" and root "ABC" the result is "XYZ". Entries without '=' are ignored, and the split
    /// limit of 2 keeps any further '=' in the right side.
    /// </summary>
    private string Root()
    {
        var code = TradingManager?.Security?.Code;
        if (string.IsNullOrEmpty(code)) code = InstrumentInfo?.Instrument ?? StringTable.GetText038();
        var root = BridgeBackend.StripContractCode(BridgeBackend.NormalizeSymbol(code).ToUpperInvariant());
        foreach (var kv in _vendor.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = kv.Split('=', 2, StringSplitOptions.TrimEntries);
            if (p.Length == 2 && root.Equals(p[0], StringComparison.OrdinalIgnoreCase))
                return p[1].ToUpperInvariant();
        }
        return root;
    }

    /// <summary>
    /// Each full-size root and its micro counterpart map to the same underlying; any other root
    /// gets the default text, which OnRender checks by length.
    /// </summary>
    internal static string AutoUnderlying(string root)
    {
        if (root == StringTable.GetText107() || root == StringTable.GetText111()) return StringTable.GetText115();
        if (root == StringTable.GetText108() || root == StringTable.GetText112()) return StringTable.GetText116();
        if (root == StringTable.GetText109() || root == StringTable.GetText113()) return StringTable.GetText117();
        if (root == StringTable.GetText110() || root == StringTable.GetText114()) return StringTable.GetText118();
        return StringTable.GetText038();
    }

    // Micro contracts share the scale of their full-size root.
    private static string ServerRoot(string root)
    {
        if (root == StringTable.GetText111()) return StringTable.GetText107();
        if (root == StringTable.GetText112()) return StringTable.GetText108();
        if (root == StringTable.GetText113()) return StringTable.GetText109();
        if (root == StringTable.GetText114()) return StringTable.GetText110();
        // Roots without a micro pairing pass through unchanged and query the scale under their own
        // name.
        return root;
    }

    protected override void OnRender(RenderContext dc, DrawingLayouts layout)
    {
        var cc = ChartInfo?.PriceChartContainer;
        if (cc == null) return;
        var plot = cc.Region;
        // Empty until the adaptor has laid itself out — fall back to the full chart area rather
        // than draw off-screen.
        if (plot.Width <= 0 || plot.Height <= 0) plot = ChartArea;

        // Fonts are created once, on first render, and reused afterwards.
        _font ??= new RenderFont(StringTable.GetText091(), 7.5f, FontStyle.Bold);
        _small ??= new RenderFont(StringTable.GetText091(), 7f);

        Color bg;
        // Reading the store can throw, so black is used as a fallback.
        try { bg = ChartInfo.ColorsStore.BaseBackgroundColor; } catch { bg = Color.Black; }
        var dark = bg.GetBrightness() < .5f;
        // A transparent background is replaced by opaque black or white. Otherwise alpha is forced
        // to 255 so the text on solid tags, drawn in bg, stays opaque.
        bg = bg.A == 0 ? (dark ? Color.Black : Color.White) : Color.FromArgb(0xFF, bg);
        var fill = dark ? Color.FromArgb(0xE6, 0xE6, 0xE6) : Color.FromArgb(0x1A, 0x1A, 0x1A);
        var faint = dark ? Color.FromArgb(0x9A, 0x9A, 0x9A) : Color.FromArgb(0x60, 0x60, 0x60);

        var root = Root();
        // An explicit setting wins; otherwise the underlying comes from the root and the key from
        // the stored one.
        var und = _und.Length > 0 ? _und : AutoUnderlying(root);
        var key = _key.Length > 0 ? _key : GexLevelsClient.LoadStoredApiKey();
        if (und.Length == 0)
        {
            Status(dc, plot, faint, string.Concat(StringTable.GetText119(), root, StringTable.GetText120()));
            return;
        }

        // Fetched on every render; err can be non-empty even when levels are present, and it is
        // then appended to the final status line.
        var (lv, err) = GexLevelsClient.GetLevels(und, key);

        // Scale from the levels service, or computed here from the last close.
        var (mult, encTick) = GexLevelsClient.GetLevelValue(ServerRoot(root), key);
        if (lv == null)
        {
            Status(dc, plot, faint, StringTable.GetText121() + und + StringTable.GetText122() + (err.Length > 0 ? err : StringTable.GetText123()));
            return;
        }
        double cash2x;
        string status;
        // The service multiplier is used only if it is positive and its ticker matches the drawn
        // underlying. Otherwise the scale is the last futures close divided by spot: 20000 / 500
        // gives 40, so a level at 510 lands at 20400.
        if (mult > 0 && encTick.Equals(und, StringComparison.OrdinalIgnoreCase))
        {
            cash2x = mult;
            status = StringTable.GetText124() + ServerRoot(root) + StringTable.GetText125() + und;
        }
        else if (_last > 0 && lv.GetSpot() > 0)
        {
            cash2x = _last / lv.GetSpot();
            status = StringTable.GetText126();
        }
        else
        {
            // With neither scale available, only the status text is drawn.
            Status(dc, plot, faint, string.Concat(StringTable.GetText121(), und, StringTable.GetText127()));
            return;
        }
        // The tick is 0 when instrument info is missing, and XS then skips snapping.
        var tick = (double)(InstrumentInfo?.TickSize ?? 0m);
        // Converts a cash price to a chart price and snaps it to the tick grid. With tick 0.25,
        // 20400.3 / 0.25 = 81601.2, which rounds to 81601, giving 20400.25. The outer rounding to
        // 10 places trims floating-point noise.
        double XS(double cash)
        {
            var xs = cash * cash2x;
            if (!(tick > 0)) return xs;
            return Math.Round(Math.Round(xs / tick, MidpointRounding.AwayFromZero) * tick, 10);
        }

        // Levels that are zero or negative are left out. Solid selects the thicker pen and a
        // filled label, and Style selects the dash pattern in the switch below.
        var rows = new List<(string Name, double Px, Color C, bool Solid, int Style)>();
        if (_cw && lv.GetCallWall() > 0) rows.Add((StringTable.GetText128(), lv.GetCallWall(), fill, true, 0));
        if (_pw && lv.GetPutWall() > 0) rows.Add((StringTable.GetText129(), lv.GetPutWall(), fill, true, 0));
        if (_gf && lv.GetGammaFlip() > 0) rows.Add((StringTable.GetText130(), lv.GetGammaFlip(), Warn, false, 1));
        if (_vt && lv.GetVolTrigger() > 0) rows.Add((StringTable.GetText131(), lv.GetVolTrigger(), Accent, false, 2));
        if (_mp && lv.GetMaxPain() > 0) rows.Add((StringTable.GetText132(), lv.GetMaxPain(), faint, false, 3));

        // Holds the label boxes of rows already drawn, so row order decides which labels keep
        // their natural position.
        var placed = new List<Rectangle>();
        foreach (var (name, px, c, solid, style) in rows)
        {
            var p = XS(px);
            var y = cc.GetYByPrice((decimal)p, false);
            // A level outside the visible plot gets neither a line nor a label.
            if (y < plot.Top || y > plot.Bottom) continue;

            var lineColor = WithOpacity(c);
            var pen = new RenderPen(lineColor, solid ? 1.4f : 1f);
            switch (style)
            {
                case 0: dc.DrawLine(pen, plot.Left, y, plot.Right, y); break;          // solid
                case 1: Dashed(dc, pen, plot.Left, plot.Right, y, 6, 3, 2); break;     // dash-dot
                case 2: Dashed(dc, pen, plot.Left, plot.Right, y, 5, 3, 0); break;     // dashed
                default: Dashed(dc, pen, plot.Left, plot.Right, y, 2, 3, 0); break;    // dotted
            }

            // The label shows the name and the chart price at tick precision, optionally followed
            // by the underlying and its cash price.
            var tag = name + StringTable.GetText057() + Fmt(p, tick)
                      + (_labelCash ? StringTable.GetText133() + und + StringTable.GetText057() + px.ToString(StringTable.GetText134(), CultureInfo.InvariantCulture) + StringTable.GetText037() : StringTable.GetText038());
            var sz = dc.MeasureString(tag, _font);
            var w = sz.Width + 8; var h = sz.Height + 2;
            // Labels sit 60 px left of the plot's right edge, so wider labels start further left.
            var x = plot.Right - w - 60;
            var lane = Dodge(placed, x, y, w, h);
            var box = new Rectangle(x, lane - h / 2, w, h);
            // Solid rows get a filled box with background-colored text; the others get a
            // background box outlined and lettered in the line color.
            if (solid) { dc.FillRectangle(lineColor, box); dc.DrawString(tag, _font, bg, box.X + 4, box.Y + 1); }
            else { dc.FillRectangle(bg, box); dc.DrawRectangle(new RenderPen(lineColor, 1f), box); dc.DrawString(tag, _font, lineColor, box.X + 4, box.Y + 1); }
        }

        // The age suffix appears once data is 90 s old or more and shows whole minutes, so 150 s
        // reads as 2.
        var stale = (DateTime.UtcNow - lv.GetFetchedUtc()).TotalSeconds >= 90 ? StringTable.GetText031() + (int)(DateTime.UtcNow - lv.GetFetchedUtc()).TotalMinutes + StringTable.GetText135() : StringTable.GetText038();
        Status(dc, plot, faint, StringTable.GetText121() + und + StringTable.GetText057() + lv.GetAsOf() + StringTable.GetText031() + status + StringTable.GetText057()
            + cash2x.ToString(StringTable.GetText136(), CultureInfo.InvariantCulture) + stale + (err.Length > 0 ? StringTable.GetText031() + err : StringTable.GetText038()));
    }

    /// <summary>
    /// Integer alpha: opacity 50 gives 255 * 50 / 100 = 127.
    /// </summary>
    private Color WithOpacity(Color c) => Color.FromArgb(Math.Clamp(255 * _opacity / 100, 0, 255), c);

    private void Status(RenderContext dc, Rectangle plot, Color col, string text)
    {
        // Turning the status line off also hides the error and "no underlying" messages, since
        // they use this path.
        if (!_status) return;
        dc.DrawString(text, _small, col, plot.Left + 8, plot.Top + 6);
    }

    private static string Fmt(double px, double tick)
    {
        // Decimals are the ceiling of -log10(tick). The small epsilon keeps exact powers of ten
        // from rounding up, so a tick of 0.01 gives 2 and a tick of 1 gives 0. Without a tick, 2
        // decimals are used.
        var d = tick > 0 ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(tick) - 1e-9)) : 2;
        return px.ToString(StringTable.GetText137() + d, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each cycle draws an 'on' dash, skips 'off', and optionally draws a 'dot' followed by another
    /// gap. Every segment is clipped at x2. With 6, 3, 2 starting at 0: dash 0–6, dot 9–11, next
    /// dash at 14.
    /// </summary>
    private static void Dashed(RenderContext dc, RenderPen pen, int x1, int x2, int y, int on, int off, int dot)
    {
        for (int x = x1; x < x2;)
        {
            dc.DrawLine(pen, x, y, Math.Min(x + on, x2), y);
            x += on + off;
            if (dot > 0 && x < x2) { dc.DrawLine(pen, x, y, Math.Min(x + dot, x2), y); x += dot + off; }
        }
    }

    // First free lane below the tabs for this x-band.
    private static int Dodge(List<Rectangle> used, int x, int y, int w, int h)
    {
        // Each collision moves the center to just below the box it hit, plus a 2 px gap. After 12
        // tries the box is placed where it ends up, even if it overlaps. The returned y is the
        // label's vertical center.
        for (int t = 0; t < 12; t++)
        {
            var box = new Rectangle(x, y - h / 2, w, h);
            var hit = used.FirstOrDefault(u => u.IntersectsWith(box));
            if (hit == default) { used.Add(box); return y; }
            y = hit.Bottom + h / 2 + 2;
        }
        used.Add(new Rectangle(x, y - h / 2, w, h));
        return y;
    }
}
