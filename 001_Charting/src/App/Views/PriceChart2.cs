using System;
using System.Collections.Generic;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Charting;

namespace App.Views;

public sealed class PriceChart2 : SafeRenderControl
{
    private const double MarginTop = 30;
    private const double AxisWidth = 46;
    private const double LabelWidth = 70;
    private const double PanelWidth = 92;
    private readonly TradeManager _mw;
    private Point? _dragStart;
    private double _dragStartCenter;
    private Point? _hover;
    private double _scale = 16;
    private double _center = double.NaN;
    private readonly List<(Rect bounds, string text)> _copyZones = new();
    public string Caption { get => _caption; set => _caption = value; }

    public PriceChart2(TradeManager mw)
    {
        _mw = mw;
        ClipToBounds = true;
    }

    public void ResetView()
    {
        // NaN means no fixed centre is set.
        _center = double.NaN;
        _scale = 16;
        InvalidateVisual();
    }

    private double Badge(DrawingContext ctx, double x, double y, IBrush dot, string label, string value, string? copy = null)
    {
        var labelText = Theme.CreateText(label, 9.5, Theme.MutedBrush, false);
        var valueText = Theme.CreateText(value, 10.5, Theme.FgBrush, true);
        var hintText = Theme.CreateText(StringTable.Copy(), 10, Theme.MutedBrush, false);
        // Badge width adds up the dot and padding, the label, the value plus an 8 gap only when a
        // value exists, and the hint text, so an empty value leaves no gap.
        var jj = 22 + labelText.Width + (value.Length > 0 ? valueText.Width + 8 : 0) + hintText.Width + 14;
        var curBounds = new Rect(Math.Round(x) + 0.5, Math.Round(y) + 0.5, Math.Round(jj), 26);
        ctx.DrawRectangle(Theme.BadgeFill(), Theme.BadgeBorder, curBounds, 0, 0);
        ctx.FillRectangle(dot, new Rect(curBounds.X + 8, curBounds.Y + 10.5, 5, 5));
        ctx.DrawText(labelText, new Point(curBounds.X + 19, curBounds.Y + (curBounds.Height - labelText.Height) / 2));
        if (value.Length > 0)
            ctx.DrawText(valueText, new Point(curBounds.X + 27 + labelText.Width, curBounds.Y + (curBounds.Height - valueText.Height) / 2));
        ctx.DrawText(hintText, new Point(curBounds.Right - hintText.Width - 7, curBounds.Y + (curBounds.Height - hintText.Height) / 2));
        // Every badge drawn adds a hit zone for clicks, and the copied text falls back to the
        // shown value when no separate copy text is given.
        _copyZones.Add((curBounds, copy ?? value));
        // Returns the next free x position, 8 past this badge's right edge, so callers can lay
        // badges out in a row.
        return curBounds.Right + 8;
    }

    private static string Compact(double value)
    {
        var abs = Math.Abs(value);
        var text = abs >= 1000000000 ? (abs / 1000000000).ToString(StringTable.NumFmt()) + StringTable.UnitB()
            : abs >= 1000000 ? (abs / 1000000).ToString(StringTable.NumFmtShort()) + StringTable.UnitM()
            : abs >= 1000 ? (abs / 1000).ToString(StringTable.NumFmtShort()) + StringTable.UnitK()
            : abs.ToString(StringTable.NumFmt2());
        // The sign becomes a text prefix because the number itself is formatted from the absolute
        // value.
        return (value < 0 ? StringTable.Short() : StringTable.Long()) + text;
    }

    private static double BuildDensityBuckets(List<Candle> candles)
    {
        if (candles.Count < 2)
            return 1;

        var values = new List<double>();
        for (var i = 1; i < candles.Count; i++)
            values.Add(candles[i].T - candles[i - 1].T);

        values.Sort();
        // Uses the median gap between neighbouring candle times, with a tiny floor so a zero gap
        // from duplicate times never yields zero.
        return Math.Max(0.000001, values[values.Count / 2]);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Each notch multiplies or divides the scale by 1.12 and the result stays within 3 to 40,
        // so from the default 16 one notch in gives 17.92 and one notch out about 14.29.
        _scale = Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.12 : 1.0 / 1.12), 3.0, 40.0);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        // Copy zones take priority over double-click reset and drag, and the first zone that
        // contains the point handles the click.
        foreach (var (bounds, text) in _copyZones)
        {
            if (!bounds.Contains(p))
                continue;

            var top = TopLevel.GetTopLevel(this);
            // The clipboard write is skipped for empty text or a missing top level, but the notice
            // is still raised.
            if (top?.Clipboard is { } clip && text.Length > 0)
                await clip.SetTextAsync(text);

            _mw.GetState().Notify(StringTable.CopiedLabel(), StringTable.StringAt4526() + text);
            return;
        }

        if (e.ClickCount == 2)
        {
            ResetView();
            return;
        }

        _dragStart = p;
        // The centre at press time is kept so a drag can be measured from where it started.
        _dragStartCenter = _center;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        _dragStart = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _hover = null;
        InvalidateVisual();
    }

    private string _caption = StringTable.NoData();
}
