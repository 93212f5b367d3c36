/*
 * Paints an animated splash-style backdrop, redrawn from scratch on every Render call from the
 * seconds elapsed since construction. The caller drives it through the public fields:
 * TargetProgress feeds an eased progress bar, Transition grows and fades the central ring, and
 * ShowDetails adds a footer link. Render writes the link's hit area back into DetailsBounds for
 * the caller to test clicks against. The only state carried between frames is the eased progress
 * value. Render does not invalidate itself, so the motion advances only as often as the control is
 * redrawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Charting;

/// <summary>
/// Animated backdrop: a soft gradient base with drifting glows, a faint dot grid,
/// drifting particles, a sweeping ring, a progress bar and a version footer,
/// all drawn with one DrawingContext.
/// </summary>
internal sealed class AnimatedBackdrop : Control
{
    public string FooterText = StringTable.ps();
    public double TargetProgress;     // 0..1, the bar eases towards it
    public double Transition;         // 0..1, expands and fades the ring
    public bool ShowDetails;          // draws the details link in the footer
    /// <summary>
    /// Updated only during a Render with ShowDetails true; otherwise it keeps its last value, or
    /// the default empty Rect before the first such frame.
    /// </summary>
    public Rect DetailsBounds;        // hit area of the details link

    /// <summary>
    /// Every animation phase is measured in seconds from this instant, so all motion is continuous
    /// across frames no matter when Render runs.
    /// </summary>
    private readonly DateTime _t0 = DateTime.UtcNow;
    /// <summary>
    /// Eased progress shown by the bar and the percentage; it moves 8% of the remaining gap per
    /// frame, so its speed depends on the frame rate.
    /// </summary>
    private double _smoothed;

    // random but deterministic-per-run particles {nx, ny, r, speed, phase}
    private readonly (double Nx, double Ny, double R, double Speed, double Phase)[] _nodes;

    public AnimatedBackdrop()
    {
        // The fixed seed gives every instance the same particle layout.
        var rng = new Random(7);
        // 34 particles: radius 0.6 to 2.2 px, rise speed 0.012 to 0.042 of the height per second,
        // twinkle phase 0 to 2π.
        _nodes = Enumerable.Range(0, 34)
            .Select(_ => (rng.NextDouble(), rng.NextDouble(),
                          0.6 + rng.NextDouble() * 1.6, 0.012 + rng.NextDouble() * 0.03,
                          rng.NextDouble() * Math.PI * 2)).ToArray();
    }

    private static Color ParseColor(string hex) => Color.Parse(hex);

    public override void Render(DrawingContext ctx)
    {
        var size = new Rect(Bounds.Size);
        var t = (DateTime.UtcNow - _t0).TotalSeconds;
        // Exponential easing, for example a target of 1 from 0 gives 0.08 after one frame and
        // 0.1536 after two.
        _smoothed += (TargetProgress - _smoothed) * 0.08;
        // The easing never reaches the target exactly, so a full target snaps the bar to 100% once
        // it is within 0.005.
        if (TargetProgress >= 1 && _smoothed > 0.995) _smoothed = 1.0;

        var inner = size.Deflate(1);
        var clipR = new RoundedRect(inner, 18);
        // Smoothstep of Transition, for example 0.25 gives 0.15625 and 0.5 gives 0.5; this drives
        // ring growth, fade and the shockwave.
        var energy = Transition * Transition * (3 - 2 * Transition);    // smoothstep
        // The title text fades twice as fast as Transition and is gone from about 0.4545 on; 0.25
        // gives 0.45.
        var vis = Math.Clamp(1 - Transition * 2.2, 0, 1);              // overlay visibility

        using (ctx.PushClip(clipR))
        {
            // base: soft gradient + a faint glow pair
            ctx.DrawRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(ParseColor(StringTable.px()), 0),
                                  new GradientStop(ParseColor(StringTable.pY()), 0.55),
                                  new GradientStop(ParseColor(StringTable.py()), 1) }
            }, null, inner);
            // Two large glows wander slowly around fixed fractions of the size; a third pulses in
            // place near the ring.
            Glow(inner.Width * (0.22 + 0.06 * Math.Sin(t * 0.35)), inner.Height * (0.30 + 0.08 * Math.Cos(t * 0.27)),
                  300, ParseColor(StringTable.bQ()), 0.30, ctx);
            Glow(inner.Width * (0.82 + 0.05 * Math.Cos(t * 0.31)), inner.Height * (0.72 + 0.07 * Math.Sin(t * 0.22)),
                  260, ParseColor(StringTable.pZ()), 0.26, ctx);
            Glow(inner.Width * 0.5, inner.Height * 0.38, 150, ParseColor(StringTable.bI()), 0.10 + 0.05 * Math.Sin(t * 1.6), ctx);

        // subtle dot grid
        var gridPen = new SolidColorBrush(Color.FromArgb(22, 240, 240, 245));
        for (double gx = 18; gx < inner.Width; gx += 22)
            for (double gy = 18; gy < inner.Height; gy += 22)
                ctx.DrawRectangle(gridPen, null, new Rect(gx, gy, 1.2, 1.2));

        // drifting sparkle nodes
        foreach (var n in _nodes)
        {
            // C# % keeps the sign, so negative results are wrapped into 0..1, for example Ny 0.1,
            // speed 0.02 at t = 10 gives -0.1 and then 0.9, making particles rise and reappear at
            // the bottom.
            var yy = (n.Ny - t * n.Speed) % 1.0; if (yy < 0) yy += 1;
            // Opacity is 0.25 plus 0.35·sin², so it twinkles between alpha 63 and 153.
            var op = (0.25 + 0.35 * Math.Sin(t * 1.3 + n.Phase) * Math.Sin(t * 1.3 + n.Phase));
            ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(op * 255), 0xC9, 0xB8, 0xFF)), null,
                new Point(inner.X + (n.Nx + 0.015 * Math.Sin(t * 0.8 + n.Phase)) * inner.Width,
                          inner.Y + yy * inner.Height), n.R, n.R);
        }

        // ---- SWEEPING RING -----------------------------------------------------
        var center = new Point(inner.Center.X, inner.Y + 132);
        // Ring radius grows from 34 px at rest to 272 px at full energy, while op2 fades
        // everything drawn on the ring.
        double R = 34 * (1 + 7 * energy);
        double op2 = 1 - energy;

        // outer hairline ring
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(26 * op2), 0xF0, 0xF0, 0xF5)), 3),
            center, R, R);

        // SWEEP TRAIL — drawn as many thin fading arcs chasing the head.
        int TN = 24;
        // Trail length in degrees breathes between 50 and 250.
        double CW = 50 + 200 * (0.5 - 0.5 * Math.Cos(t * 2.6));
        // Head angle in degrees: 300°/s of spin plus a ±120° wobble, so the sweep speeds up and
        // slows down.
        double NA = t * 300 + 120 * Math.Sin(t * 1.3);
        for (int i = 0; i < TN; i++)
        {
            // The trail covers NA − CW to NA in 24 equal slices; the 0.6° overlap added to each
            // sweep hides seams between slices.
            double a = i / (double)TN, b = (i + 1) / (double)TN;
            double al = b;
            // al rises towards the head, so colour weight (al²) and alpha (0.15 + 0.85·al) are
            // highest on the last slice.
            var col = Charting.Theme.Lerp(ParseColor(StringTable.bQ()), ParseColor(StringTable.pz()), al * al);
            Arc(ctx, center, R, NA - CW + CW * a, ySweep: CW * (b - a) + 0.6,
                new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * op2 * (0.15 + 0.85 * al)), col.R, col.G, col.B)), 3 + 2 * energy, null, PenLineCap.Round));
        }
        // hot tip + faint halo chasing the head of the sweep
        double ha = NA * Math.PI / 180;
        // The same degrees-to-radians and cos/sin convention as Arc, so the tip glow sits exactly
        // on the head of the trail.
        Glow(center.X + R * Math.Cos(ha), center.Y + R * Math.Sin(ha), 12, ParseColor(StringTable.pz()), 0.8 * op2, ctx);
        Glow(center.X, center.Y, 60, ParseColor(StringTable.bQ()), 0.18 + 0.06 * Math.Sin(t * 2.2), ctx);

        // TRANSITION — an expanding shockwave + energy burst from the centre
        if (energy > 0)
        {
            // The shockwave grows from the resting ring radius out to 0.9 of the width, thinning
            // and fading as energy rises.
            double waveR = 34 + energy * inner.Width * 0.9;
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(200 * (1 - energy)), 0xFF, 0xFF, 0xFF)),
                2 + 10 * (1 - energy)), center, waveR, waveR);
            // Burst alpha follows half a sine that peaks near energy 0.435 and is zero again from
            // about 0.87 on.
            Glow(center.X, center.Y, 80 + energy * 520, ParseColor(StringTable.bi()), 0.55 * Math.Sin(Math.PI * Math.Min(1, energy * 1.15)), ctx);
        }

        // ---- TEXT OVERLAYS ----
        using (ctx.PushOpacity(vis))
        {
            var f1 = new FormattedText(StringTable.nz(), CI, FlowDirection.LeftToRight,
                new Typeface(Charting.Theme.FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), 30,
                Brushes.White);
            ctx.DrawText(f1, new Point(center.X - f1.Width / 2, center.Y + 76));
            var f2 = Charting.Theme.CreateText(Program.Debug ? StringTable.kB() : StringTable.QA(), 12, new SolidColorBrush(Color.FromArgb(150, 0xDC, 0xD6, 0xFF)), false);
            ctx.DrawText(f2, new Point(center.X - f2.Width / 2, center.Y + 118));

        // ---- FOOTER STRIP (bottom) + PROGRESS ----
        double x = inner.X + 56, w = inner.Width - 112, yStrip = inner.Bottom - 64;
        var f3 = Charting.Theme.CreateText(FooterText, 12, new SolidColorBrush(Color.FromArgb(225, 0xF0, 0xF0, 0xF5)), false);
        ctx.DrawText(f3, new Point(x, yStrip - 26));
        // The percentage comes from the eased value, not the target, so text and bar always agree.
        var f4 = Charting.Theme.CreateText($"{(_smoothed * 100).ToString(StringTable.cM())}{StringTable.Qa()}", 12, Brushes.White, true);
        ctx.DrawText(f4, new Point(x + w - f4.Width, yStrip - 26));
        var trackBack = new Rect(x, yStrip, w, 5);
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0xF0, 0xF0, 0xF5)), null, trackBack, 2.5, 2.5);
        // At least 5 px wide, so zero progress still shows a round cap as tall as the track.
        var fill = Math.Max(5, w * _smoothed);
        var trackFill = new Rect(x, yStrip, fill, 5);
        // A translucent halo 3 px taller on each side, drawn under the solid fill.
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), null, trackFill.Inflate(new Thickness(0, 3)), 5, 5);
        ctx.DrawRectangle(Brushes.White, null, trackFill, 2.5, 2.5);
        using (ctx.PushClip(new RoundedRect(trackFill, 2.5)))
        {
            // The phase runs from -0.2 to 1.2 of the track width about every 1.56 s, so the 90 px
            // band enters and leaves past both ends; the clip keeps it inside the filled part.
            double shimmerX = x + ((t * 0.9) % 1.4 - 0.2) * w;
            ctx.DrawRectangle(new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(0, 167, 139, 250), 0),
                                  new GradientStop(Color.FromArgb(200, 167, 139, 250), 0.5),
                                  new GradientStop(Color.FromArgb(0, 167, 139, 250), 1) }
            }, null, new Rect(shimmerX, yStrip, 90, 5));
        }
        // A small glow marks the leading edge of the fill.
        Glow(x + fill, yStrip + 2.5, 12, ParseColor(StringTable.pz()), 0.55, ctx);

        var f5 = Charting.Theme.CreateText(_brand, 10.5, new SolidColorBrush(Color.FromArgb(110, 0xF0, 0xF0, 0xF5)), false);
        ctx.DrawText(f5, new Point(inner.Right - 20 - f5.Width, inner.Bottom - 26));

        // details link in the footer; its bounds serve as the hit target
            if (ShowDetails)
            {
                var link = Charting.Theme.CreateText(StringTable.QB(), 11, new SolidColorBrush(Color.FromArgb(200, 0xC9, 0xB8, 0xFF)), true);
                // 4 px padding around the text makes the hit area slightly larger than the glyphs;
                // the text is drawn inside it.
                DetailsBounds = new Rect(inner.X + 20, inner.Bottom - 30, link.Width + 8, link.Height + 8);
                ctx.DrawText(link, new Point(DetailsBounds.X + 4, DetailsBounds.Y + 4));
            }
        } // end opacity
        } // end clip

        // outer border glow
        ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(70, 167, 139, 250)), 1),
            clipR);
    }

    /// <summary>
    /// Radial fade from alpha a·255 at the centre to fully transparent at the given radius.
    /// </summary>
    static void Glow(double x, double y, double radius, Color c, double a, DrawingContext ctx)
    {
        var g = new RadialGradientBrush
        {
            Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B), 0),
                              new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1) }
        };
        ctx.DrawEllipse(g, null, new Point(x, y), radius, radius);
    }
    /// <summary>
    /// Invariant culture keeps the title's layout the same on every system locale.
    /// </summary>
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Version text shown in the bottom-right corner.</summary>
    static readonly string _brand = typeof(AnimatedBackdrop).Assembly.GetName().Version is Version v
        ? StringTable.ME() + v.Major + StringTable.Qb() + v.Minor + StringTable.Qb() + v.Build
        : StringTable.E();

    /// <summary>Strokes a circular arc from angle a0 over ySweep degrees.</summary>
    static void Arc(DrawingContext ctx, Point c, double r, double a0, double ySweep, IPen pen)
    {
        // Angles are degrees from the +x axis; with y pointing down, larger angles turn clockwise
        // on screen, matching SweepDirection.Clockwise.
        var start = a0 * Math.PI / 180;
        var end = (a0 + ySweep) * Math.PI / 180;
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(new Point(c.X + r * Math.Cos(start), c.Y + r * Math.Sin(start)), false);
            // The large-arc flag is needed for sweeps over 180°, otherwise ArcTo would take the
            // shorter way between the two end points.
            gc.ArcTo(new Point(c.X + r * Math.Cos(end), c.Y + r * Math.Sin(end)), new Size(r, r), 0,
                ySweep > 180, SweepDirection.Clockwise);
            // The figure is left open, so stroking does not add a chord back to the start.
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geo);
    }
}
