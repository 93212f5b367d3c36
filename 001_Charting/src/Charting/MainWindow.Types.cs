/*
 * Holds the window's commands that each fill a context object and hand its RunAsync to
 * RunWithCancellationAsync, plus a control that plots a point series, a class that writes named
 * text pairs to files, and a class describing a loaded script. The strategy command doubles as a
 * cancel button: while cancelSource is set, invoking it again cancels the running job instead of
 * starting another. ChartControl keeps its own copy of the points and redraws only after SetData.
 * StrategyInfo exposes its tag and parameter lists directly, so callers fill them in place.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Selvolor.Indicators;
using Avalonia.Controls.Primitives;
using App.Resources;
using Flow.Terminal;

namespace Charting
{
    public sealed partial class MainWindow : Avalonia.Controls.Window
    {
        enum SeriesKind { Default, DefaultAlt, Second, SecondAlt, Third };

        /// <summary>
        /// Checks run in order and stop at the first failure: a pending job is cancelled, then a
        /// missing profile or missing strategy type shows a status message. SaveReason runs before
        /// CreateRunSettings, and a null settings result ends the command without any further
        /// message.
        /// </summary>
        async Task RunStrategyAsync()
        {
            var context = new RunContext();
            context.Owner = this;
            if (cancelSource != null)
            {
                cancelSource.Cancel();
                return;
            }

            context.Series = SelectedProfile;
            if (context.Series == null)
            {
                statusText.Text = StringTable.aep();
                return;
            }

            if (context.Series.StrategyType == null)
            {
                statusText.Text = StringTable.aeQ();
                return;
            }

            SaveReason();
            context.Settings = CreateRunSettings();
            if (context.Settings == null)
                return;

            await RunWithCancellationAsync(context.RunAsync);
        }

        async Task SaveFilesAsync()
        {
            var context = new ImportContext();
            context.Window = this;
            // TryGetSelection writes all three selection values straight into the context's
            // fields; a false result starts no job.
            if (!TryGetSelection(out context.Profile, out context.Session, out context.Target))
                return;

            await RunWithCancellationAsync(context.RunAsync);
        }

        async Task ExportAllAsync()
        {
            var context = new RefreshContext();
            context.Window = this;
            // Same selection step as SaveFilesAsync, with a different context type.
            if (!TryGetSelection(out context.Profile, out context.Session, out context.Target))
                return;

            await RunWithCancellationAsync(context.RunAsync);
        }
    }

    public sealed class ChartControl : Avalonia.Controls.Control
    {
        public static ChartControl Create() => new ChartControl();

        (long, double)[] points = Array.Empty<(long, double)>();
        /// <summary>
        /// Reference level that is always kept inside the vertical range and marked with a dashed
        /// line.
        /// </summary>
        double threshold;

        public void SetData(IReadOnlyList<(long, double)> pts, double baseline)
        {
            // ToArray copies the caller's list, so later changes to it do not affect drawing until
            // SetData is called again.
            points = pts.ToArray();
            threshold = baseline;
            InvalidateVisual();
        }

        public override void Render(Avalonia.Media.DrawingContext context)
        {
            var bounds = new Avalonia.Rect(Bounds.Size);
            context.FillRectangle(Charting.Theme.Panel, bounds, 0);
            // Fewer than two points shows a centered label only; this also keeps ToX from dividing
            // by zero.
            if (points.Length < 2)
            {
                var label = Charting.Theme.FormatText(StringTable.wn(), 11, Charting.Theme.Dim);
                context.DrawText(label, new Point(bounds.Width / 2 - label.Width / 2, bounds.Height / 2 - label.Height / 2));
                return;
            }
            // The range covers both the data and the threshold, so the threshold line is always
            // visible.
            double minValue = Math.Min(threshold, points.Min(p => p.Item2));
            double maxValue = Math.Max(threshold, points.Max(p => p.Item2));
            // A flat range is widened to avoid dividing by zero in ToY: all values 5 with
            // threshold 5 gives min 4 and max 6.
            if (maxValue - minValue < 1) { maxValue += 1; minValue -= 1; }
            double margin = 10, rightMargin = 70;
            // 10 pixels of margin on three sides and 70 on the right for the value labels; width
            // and height never drop below 10.
            var plotArea = new Avalonia.Rect(margin, margin, Math.Max(10, bounds.Width - margin - rightMargin), Math.Max(10, bounds.Height - 2 * margin));
            double ToY(double value) => plotArea.Bottom - (value - minValue) / (maxValue - minValue) * plotArea.Height;
            // Points are spaced evenly by index, not by their long key: with 5 points, index 2
            // lands halfway across.
            double ToX(int index) => plotArea.X + plotArea.Width * index / (points.Length - 1);
            // gridline at the threshold
            context.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Line, 1, new DashStyle(new[] { 3d, 3d }, 0)),
                new Point(plotArea.X, ToY(threshold)), new Point(plotArea.Right, ToY(threshold)));
            // Labels for the top, threshold and bottom values are clamped so none is cut off at
            // the control's edges.
            foreach (double value in new[] { maxValue, threshold, minValue })
            {
                var label = Charting.Theme.FormatText(StringTable.HG() + value.ToString(StringTable.wO(), CultureInfo.InvariantCulture), 10, Charting.Theme.Dim);
                context.DrawText(label, new Point(plotArea.Right + 6, Math.Clamp(ToY(value) - label.Height / 2, 0, bounds.Height - label.Height)));
            }
            // area between the running maximum and each value
            double runningMax = double.MinValue; var area = new StreamGeometry();
            using (var ctx = area.Open())
            {
                var upper = new System.Collections.Generic.List<Point>(); var lower = new System.Collections.Generic.List<Point>();
                // The upper edge follows the highest value seen so far and the lower edge follows
                // each value, so the shaded band is the drop below the prior peak: values 3, 5, 4
                // give peaks 3, 5, 5 and a gap only at the third point.
                for (int i = 0; i < points.Length; i++) { runningMax = Math.Max(runningMax, points[i].Item2); upper.Add(new Point(ToX(i), ToY(runningMax))); lower.Add(new Point(ToX(i), ToY(points[i].Item2))); }
                ctx.BeginFigure(upper[0], true);
                foreach (var pnt in upper.Skip(1)) ctx.LineTo(pnt);
                // The lower edge is added in reverse so that the figure closes into one polygon.
                for (int i = lower.Count - 1; i >= 0; i--) ctx.LineTo(lower[i]);
                ctx.EndFigure(true);
            }
            context.DrawGeometry(new SolidColorBrush(Color.Parse(StringTable.wo()), 0.18), null, area);
            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                ctx.BeginFigure(new Point(ToX(0), ToY(points[0].Item2)), false);
                for (int i = 1; i < points.Length; i++) ctx.LineTo(new Point(ToX(i), ToY(points[i].Item2)));
                ctx.EndFigure(false);
            }
            // The line color depends only on whether the final value is at or above the threshold.
            var brush = points[^1].Item2 >= threshold ? Charting.Theme.Profit : Charting.Theme.Loss;
            context.DrawGeometry(null, Charting.Theme.CreatePen(brush, 1.6), line);
        }
    }

    public static class ReportTemplates
    {
        /// <summary>
        /// Pairs of file name and file content.
        /// </summary>
        internal static readonly (string, string)[] templates =
        {
            (StringTable.wR(), StringTable.wr()), (StringTable.wS(), StringTable.ws()), (StringTable.wT(), StringTable.wt()), (StringTable.wU(), StringTable.wu())
        };

        public static void WriteTemplates(string folder, AppSettings settings)
        {
            // Each pair is written to the folder under its name plus a fixed suffix, and an
            // existing file is overwritten.
            foreach (var (name, content) in templates)
                File.WriteAllText(Path.Combine(folder, name + StringTable.wP()), content);
        }

        public static void WriteTemplate(string folder, (string, string) template) => File.WriteAllText(Path.Combine(folder, template.Item1 + StringTable.wP()), template.Item2);

        /// <summary>
        /// Built by concatenation; within displayName, each occurrence of one table string is
        /// replaced by another.
        /// </summary>
        public static string BuildMessage(string className, string displayName) => StringTable.wp() + className + StringTable.wQ() + displayName.Replace(StringTable.cm(), StringTable.E()) + StringTable.wq();
    }

    public sealed class StrategyInfo
    {
        public string GetName() => name; public void SetName(string value) => name = value;
        /// <summary>
        /// Strips both the directory and the extension from the stored name.
        /// </summary>
        public string GetShortName() => Path.GetFileNameWithoutExtension(GetName());
        Type? strategyType;
        public Type? StrategyType { get => strategyType; set => strategyType = value; }
        public string GetDescription() => description; public void SetDescription(string value) => description = value;
        public List<string> GetTags() => tags;
        public List<(string Display, string Value, Type Type, object? Default)> Parameters { get => parameters; }
        /// <summary>
        /// True only when a type is set and it is Strategy or derives from it.
        /// </summary>
        public bool IsStrategy() => StrategyType != null && typeof(Strategy).IsAssignableFrom(StrategyType);
        string name = StringTable.E(); string description = StringTable.E();
        readonly List<string> tags = new(); readonly List<(string, string, Type, object?)> parameters = new();
        internal AssemblyLoadContext? loadContext;

        /// <summary>Kind of the script: 28 for a strategy (or a script that failed but declares one), 0 for an indicator.</summary>
        public int ScriptKind => IsStrategy() || StrategyType == null && MainWindow.FileContainsMarker(GetName()) ? 28 : 0;
        /// <summary>Errors of the last compile or load.</summary>
        public bool HasErrors() => tags.Count > 0;
        public int GetParameterCount() => parameters.Count;
        /// <summary>
        /// Gives an empty string when no type is loaded.
        /// </summary>
        public string GetTypeName() => StrategyType?.Name ?? "";
    }
}
