using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Charting;

namespace App.Controls;

/// <summary>Base control whose rendering catches exceptions and paints an error message instead.</summary>
public abstract class SafeRenderControl : Control
{
    private string? LastErr;

    /// <summary>Safe Render wrapper that catches exceptions, paints an error, and logs it.</summary>
    public sealed override void Render(DrawingContext ctx)
    {
        try
        {
            DrawContent(ctx);
        }
        catch (Exception ex)
        {
            // The painting of the error is itself guarded, so a broken brush or font cannot throw
            // out of Render.
            try
            {
                ctx.FillRectangle(Charting.Theme.Panel, new(Bounds.Size)); ctx.DrawText(Charting.Theme.FormatText($"{GetType().Name} error: {ex.Message}", 10d, Charting.Theme.Warn, false), new Point(10d, 10d));
            }
            catch { }
            // Logs only when the message differs from the last one, so a failure that repeats on
            // every frame is traced once.
            if (ex.Message != LastErr) { LastErr = ex.Message; Trace.WriteLine($"[{GetType().Name}] {ex}"); }
        }
    }

    /// <summary>Concrete rendering called by this control's Render method.</summary>
    protected abstract void DrawContent(DrawingContext ctx);
}
