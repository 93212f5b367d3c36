/*
 * Builds a scrollable chart-options window in which each row binds one property of the settings'
 * chart style through a getter and setter pair. Local helper functions create a labelled row, read
 * the current value once to fill the control, and on each edit write the new value back and invoke
 * onApplied so the caller can redraw. Numeric and color rows write only when the text parses, and
 * some setters also clamp the value. Closing the window, including through Reset, saves the
 * settings.
 */
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Linq;

namespace Charting;

/// <summary>Modal chart-options window. The style values come from the settings'
/// chart style; the changed-callback fires on every edit and the settings are
/// saved when the window closes.</summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(Flow.Terminal.AppSettings settings, Action onApplied)
    {
        Title = StringTable.br();
        Width = 540;
        Height = 720;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = global::Charting.Theme.Panel;

        // Every row captures this one style object, so edits change settings.Chart in place while
        // the window is open.
        var style = settings.Chart;
        // Each helper appends to this panel, so the order of the calls below is the order in which
        // the rows appear.
        var stack = new StackPanel { Margin = new Thickness(16), Spacing = 6 };
        void AddSectionHeader(string text) =>
            stack.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 10, 0, 2) });
        void AddCheckBoxRow(string label, Func<bool> get, Action<bool> set)
        {
            var cb = new CheckBox { Content = label, IsChecked = get(), Foreground = global::Charting.Theme.Text };
            // An indeterminate or null check state is written as false, because only IsChecked ==
            // true counts as checked.
            cb.IsCheckedChanged += (_, _) => { set(cb.IsChecked == true); onApplied(); };
            stack.Children.Add(cb);
        }
        void AddComboRow(string label, string[] choices, Func<string> get, Action<string> set)
        {
            // The label goes in column 0 and the control is moved to column 1 with Grid.SetColumn;
            // the column layout comes from StringTable.aCA().
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.aCA()) };
            g.Children.Add(new TextBlock { Text = label, Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
            // A stored value that is not among the choices shows the first choice but leaves the
            // style unchanged until the user picks one. The selection is set here, before
            // SelectionChanged is subscribed, so building the row fires no callback.
            var cb = new ComboBox { ItemsSource = choices, SelectedItem = choices.Contains(get()) ? get() : choices[0], MinWidth = 160 };
            cb.SelectionChanged += (_, _) =>
            {
                // Only a string selection is written; a cleared (null) selection does nothing.
                if (cb.SelectedItem is string x) { set(x); onApplied(); }
            };
            Grid.SetColumn(cb, 1);
            g.Children.Add(cb);
            stack.Children.Add(g);
        }
        void AddNumberRow(string label, Func<double> get, Action<double> set)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.aCA()) };
            row.Children.Add(new TextBlock { Text = label, Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
            // The invariant culture is used both here and when parsing, so a value shown as 1.5
            // reads back as 1.5 whatever the system locale.
            var num = new TextBox { Text = get().ToString(System.Globalization.CultureInfo.InvariantCulture),
                Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
            num.TextChanged += (_, _) =>
            {
                // Text that does not parse, such as an empty box, a lone minus sign or "1,5",
                // leaves the last valid value in place, so typing through intermediate states is
                // harmless.
                if (double.TryParse(num.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v)) { set(v); onApplied(); }
            };
            Grid.SetColumn(num, 1);
            row.Children.Add(num);
            stack.Children.Add(row);
        }
        void AddTextRow(string label, Func<string> get, Action<string> set)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.aCA()) };
            g.Children.Add(new TextBlock { Text = label, Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Text = get(), Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            // Every keystroke is written without validation; a null Text is replaced by
            // StringTable.E().
            box.TextChanged += (_, _) => { set(box.Text ?? StringTable.E()); onApplied(); };
            Grid.SetColumn(box, 1);
            g.Children.Add(box);
            stack.Children.Add(g);
        }
        // Color row: a hex box plus preset swatches; the value is applied when it
        // parses as a color or is empty.
        void AddColorRow(string label, Func<string> get, Action<string> set)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.aCA()) };
            g.Children.Add(new TextBlock { Text = label, Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            var box = new TextBox { Text = get(), Width = 84, Watermark = StringTable.aCa() };
            void AddSwatch(string color)
            {
                Button sw;
                swatches.Children.Add(sw = new Button
                {
                    Width = 16,
                    Height = 16,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    BorderBrush = global::Charting.Theme.Line,
                    Background = color == StringTable.E()
                        ? Brushes.Transparent
                        : new SolidColorBrush(Color.Parse(color)),
                    Content = color == StringTable.E() ? StringTable.aCB() : null,
                });
                // The tooltip shows the color string itself, except for the StringTable.E() entry,
                // which gets its own label.
                ToolTip.SetTip(sw, color == StringTable.E() ? StringTable.aCb() : color);
                // Setting the box text raises its TextChanged handler, so a swatch click goes
                // through the same trim-and-validate path as typing.
                sw.Click += (_, _) => box.Text = color;
            }
            box.TextChanged += (_, _) =>
            {
                // Surrounding whitespace is trimmed before validation and is not stored.
                string x = (box.Text ?? StringTable.E()).Trim();
                if ((x == StringTable.E() || IsValidColor(x)))
                { set(x); onApplied(); }
            };
            // The text box is added before the swatches, so it sits leftmost in the row.
            swatches.Children.Add(box);
            foreach (var c in SwatchColors)
                AddSwatch(c);
            Grid.SetColumn(swatches, 1);
            g.Children.Add(swatches);
            stack.Children.Add(g);
        }

        AddSectionHeader(StringTable.bS());
        AddComboRow(StringTable.bs(),
            new[] { StringTable.aj(), StringTable.aK(), StringTable.bT(), StringTable.bt(), StringTable.bU(), StringTable.bu(), StringTable.bV() },
            () => style.CandleType, v => style.CandleType = v);
        // Negative sizes are raised to 0; for example, -3 becomes 0, while the box keeps showing
        // the typed text.
        AddNumberRow(StringTable.bv(), () => style.BrickSize, v => style.BrickSize = Math.Max(0, v));
        // The value is truncated before clamping: 12.7 becomes 12 and then 10, and 0.5 becomes 0
        // and then 1.
        AddNumberRow(StringTable.bW(), () => style.PnfReversal, v => style.PnfReversal = Math.Clamp((int)v, 1, 10));
        AddCheckBoxRow(StringTable.bw(), () => style.LogScale, v => style.LogScale = v);
        AddColorRow(StringTable.bX(), () => style.Up, v => style.Up = v);
        AddColorRow(StringTable.bx(), () => style.Down, v => style.Down = v);
        AddColorRow(StringTable.bY(), () => style.Wick, v => style.Wick = v);
        AddNumberRow(StringTable.by(), () => style.RightMargin, v => style.RightMargin = v);
        AddSectionHeader(StringTable.bZ());
        AddColorRow(StringTable.ag(), () => style.Background, v => style.Background = v);
        AddCheckBoxRow(StringTable.bz(), () => style.Grid, v => style.Grid = v);
        AddCheckBoxRow(StringTable.CA(), () => style.Crosshair, v => style.Crosshair = v);
        AddCheckBoxRow(StringTable.Ca(), () => style.LastPriceLine, v => style.LastPriceLine = v);
        AddCheckBoxRow(StringTable.CB(), () => style.OptionsNote, v => style.OptionsNote = v);
        AddNumberRow(StringTable.Cb(), () => style.AxisFontSize, v => style.AxisFontSize = v);
        AddCheckBoxRow(StringTable.CC(), () => style.Volume, v => style.Volume = v);
        AddNumberRow(StringTable.Cc(), () => style.VolumeHeight, v => style.VolumeHeight = v);
        AddSectionHeader(StringTable.CD());
        AddCheckBoxRow(StringTable.Cd(), () => style.Vwap, v => style.Vwap = v);
        AddColorRow(StringTable.CE(), () => style.VwapColor, v => style.VwapColor = v);
        AddCheckBoxRow(StringTable.Ce(), () => style.VwapBands, v => style.VwapBands = v);
        AddTextRow(StringTable.CF(), () => style.VwapBandSigmas, v => style.VwapBandSigmas = v);
        AddSectionHeader(StringTable.Cf());
        AddCheckBoxRow(StringTable.CG(), () => style.SessionLevels, v => style.SessionLevels = v);
        AddCheckBoxRow(StringTable.Cg(), () => style.SessPd, v => style.SessPd = v);
        AddCheckBoxRow(StringTable.CH(), () => style.SessOn, v => style.SessOn = v);
        AddCheckBoxRow(StringTable.Ch(), () => style.SessIb, v => style.SessIb = v);
        // Here the clamp comes before the cast: 300 becomes 240, and 7.9 stays 7.9 and then
        // truncates to 7.
        AddNumberRow(StringTable.CI(), () => style.IbMinutes, v => style.IbMinutes = (int)Math.Clamp(v, 5, 240));
        AddColorRow(StringTable.Ci(), () => style.PdColor, v => style.PdColor = v);
        AddColorRow(StringTable.CJ(), () => style.OnColor, v => style.OnColor = v);
        AddColorRow(StringTable.Cj(), () => style.IbColor, v => style.IbColor = v);

        Closed += (_, _) =>
        {
            // Any exception from Save is caught, so a failed save does not escape the close
            // handler.
            try { settings.Save(); }
            catch { }
        };

        // Reset restores the built-in defaults and closes the window.
        var reset = new Button { Content = StringTable.CK(), Margin = new Thickness(0, 14, 0, 0) };
        // A fresh ChartStyle replaces the edited one, and onApplied runs so the caller sees the
        // defaults. Close then raises Closed, whose handler saves the new defaults.
        reset.Click += (_, _) => { settings.Chart = new Flow.Terminal.ChartStyle(); onApplied(); Close(); };
        stack.Children.Add(reset);
        // Theme.IsDefaultStyle picks between a bare scroll viewer and one wrapped by Theme.WrapChrome inside a padded
        // border.
        Content = !global::Charting.Theme.IsDefaultStyle
            ? new ScrollViewer { Content = stack }
            : new Border { Padding = new Thickness(10), Child = global::Charting.Theme.WrapChrome(new ScrollViewer { Content = stack }, 4, 0) };
    }

    /// <summary>#RRGGBB or one of the known Avalonia color names.</summary>
    private static bool IsValidColor(string value)
    {
        // Color.Parse throws for text it cannot read, so partly typed values such as "#12" return
        // false and are not applied.
        try { Color.Parse(value); return true; } catch { return false; }
    }
    // Preset swatch colors; the empty entry stands for the default.
    private static readonly string[] SwatchColors =
    [
        StringTable.E(), StringTable.bo(), StringTable.bQ(), StringTable.bI(), StringTable.bi(),
        StringTable.bR(), StringTable.bq(), StringTable.bl(), StringTable.aL(),
        StringTable.bP(), StringTable.bJ(), StringTable.bm(), StringTable.bN()
    ];
}
