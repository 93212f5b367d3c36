/*
 * Builds a cluster-analysis screen with a toolbar docked on top, a preset list docked left and a
 * LineChart filling the rest, all driven by the manager's settings. Toolbar controls and preset
 * rows write into the settings object captured at construction. Symbol, timeframe, wave, depth and
 * preset changes go through OnSettingsChanged, which repaints the timeframe buttons, saves and
 * resets the chart view. Display toggles only save and redraw, so the current view is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorteTra.Rules;
using Flow.Terminal;
using Charting2;

namespace Charting;

/// <summary>
/// Панель настроек кластерного анализа: инструмент, таймфрейм свечей, волна,
/// глубина истории, пресеты, а также настройки отображения (уровни, зоны,
/// метки, статистика, сессии). Изменение любого параметра сохраняет настройки
/// и перерисовывает график.
/// </summary>
public sealed class ClusterSettingsPanel : DockPanel
{
    // Таймфреймы свечей (сек).
    private static readonly (string Label, int Sec)[] Tfs = new[]
    {
        ("5min", 300), ("15min", 900), ("30min", 1800), ("1h", 3600), ("4h", 14400), (RulesLoc.ClusterDailyTf, 86400)
    };

    // Глубина истории (дни).
    private static readonly int[] Decays = new[] { 30, 60, 100, 200, 365, 500, 1000, 3000 };

    private readonly TradeManager _manager;
    private readonly LineChart _chart;
    private readonly ComboBox _symbol;
    private readonly NumericUpDown _wave;
    private readonly ComboBox _days;
    /// <summary>
    /// Each timeframe button paired with its seconds value, so Paint can mark the one equal to the
    /// stored timeframe.
    /// </summary>
    private readonly List<(Button B, int Sec)> _tfButtons = new();

    public ClusterSettingsPanel(TradeManager manager)
    {
        _symbol = new ComboBox { MinWidth = 110 };
        // Wave values run from 1 to 300, and FormatString "0" shows whole numbers only.
        _wave = new NumericUpDown { Minimum = 1, Maximum = 300, Increment = 1, Width = 120, FormatString = "0" };
        _days = new ComboBox { MinWidth = 110 };
        _manager = manager;
        var settings = manager.GetSettings();
        _chart = new LineChart(manager);

        var bar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 8),
            Classes = { "toolbar" }
        };
        void Lab(string text) => bar.Children.Add(new TextBlock
        {
            Text = text, Classes = { "ctlLabel" },
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0)
        });
        Lab(RulesLoc.ClusterInstrument);
        // The list is filled before the SelectionChanged handler is attached, so the initial
        // selection does not trigger a save or view reset.
        PopulateInstruments();
        // Список инструментов обновляется при каждом открытии.
        _symbol.DropDownOpened += (_, _) => PopulateInstruments();
        _symbol.SelectionChanged += (_, _) =>
        {
            // The comparison skips the save and reset when repopulating on dropdown open reselects
            // the symbol already stored.
            if (_symbol.SelectedItem is string s && s != settings.ClusterSymbol) { settings.ClusterSymbol = s; OnSettingsChanged(); }
        };
        bar.Children.Add(_symbol);

        Lab(RulesLoc.ClusterChartTf);
        var tfPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var (label, sec) in Tfs)
        {
            var t = new Button { Content = label, Classes = { "chip" }, Padding = new Thickness(9, 3) };
            // There is no equality check, so clicking the already active timeframe still saves and
            // resets the view.
            t.Click += (_, _) => { settings.ClusterTfSec = sec; OnSettingsChanged(); };
            _tfButtons.Add((t, sec));
            tfPanel.Children.Add(t);
        }
        bar.Children.Add(new Border
        {
            Classes = { "card" },
            Child = tfPanel,
            VerticalAlignment = VerticalAlignment.Center
        });

        Lab(RulesLoc.ClusterWave);
        _wave.Value = settings.ClusterWave;
        _wave.ValueChanged += (_, _) =>
        {
            // A cleared box gives a null Value and is ignored. The cast truncates, so 12.7 becomes
            // 12.
            if (_wave.Value is decimal v && (int)v != settings.ClusterWave)
            {
                settings.ClusterWave = (int)v;
                OnSettingsChanged();
            }
        };
        bar.Children.Add(_wave);

        Lab(RulesLoc.ClusterFractal);
        _days.ItemsSource = Decays.Select(d => $"{d} days").ToList();
        // A stored depth missing from Decays gives IndexOf -1, clamped to index 0 (30 days) for
        // display only. The setting stays unchanged until the user picks a value.
        _days.SelectedIndex = Math.Max(0, Array.IndexOf(Decays, settings.ClusterDays));
        _days.SelectionChanged += (_, _) =>
        {
            // The index is -1 when the selection is cleared, which would otherwise index Decays
            // out of range.
            if (_days.SelectedIndex >= 0)
            {
                settings.ClusterDays = Decays[_days.SelectedIndex];
                OnSettingsChanged();
            }
        };
        bar.Children.Add(_days);

        bar.Children.Add(new Border
        {
            Width = 1,
            Height = 18,
            Background = global::Charting.Theme.Edge,
            Margin = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        // Переключатели отображения: сохраняют настройки и перерисовывают график.
        Toggle(RulesLoc.ClusterVolume, () => settings.ClusterLevels, v => settings.ClusterLevels = v,
            RulesLoc.ClusterVolumeTip);
        Toggle(RulesLoc.ClusterZones, () => settings.ClusterZones, v => settings.ClusterZones = v,
            RulesLoc.ClusterZonesTip);
        Toggle(RulesLoc.ClusterLabels, () => settings.ClusterLabels, v => settings.ClusterLabels = v,
            RulesLoc.ClusterLabelsTip);
        Toggle(RulesLoc.ClusterStats, () => settings.ClusterStats, v => settings.ClusterStats = v,
            RulesLoc.ClusterStatsTip);
        Toggle(RulesLoc.ClusterSessions, () => settings.ClusterSessions, v => settings.ClusterSessions = v,
            RulesLoc.ClusterSessionsTip);
        // This local function is callable above its declaration. After the flip it rereads get()
        // so the "active" class matches what was actually stored. It redraws without ResetView, so
        // zoom and pan survive.
        Button Toggle(string label, Func<bool> get, Action<bool> set, string tip)
        {
            var b = new Button { Content = label, Classes = { "chip" } };
            b.Classes.Set("active", get());
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) =>
            {
                set(!get());
                b.Classes.Set("active", get());
                Persist();
                _chart.InvalidateVisual();
            };
            bar.Children.Add(b);
            return b;
        }

        var refresh = new Button { Content = RulesLoc.ClusterRefresh, Classes = { "chip" } };
        // Refresh only resets the view. Nothing is saved.
        refresh.Click += (_, _) => _chart.ResetView();
        bar.Children.Add(refresh);

        var header = new Border
        {
            Child = bar,
            BorderBrush = global::Charting.Theme.Edge,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        // Боковая панель с пресетами
        var legend = new StackPanel { Spacing = 2, Margin = new Thickness(10, 12, 10, 12) };
        legend.Children.Add(new TextBlock { Text = RulesLoc.ClusterStatsTitle, Classes = { "muted" }, Margin = new Thickness(6, 0, 0, 6) });
        // Presets are read once here, so rows reflect the list as it was when the panel was built.
        foreach (var f in settings.FractalPresets)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(new TextBlock
            {
                Text = f.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var info = new TextBlock
            {
                Text = $"x{f.Wave} · {FormatTf(f.TfSec)} · {f.Days}d",
                Classes = { "ctlLabel" }, FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);
            var row = new Button
            {
                Content = grid,
                Classes = { "chip" },
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6)
            };
            row.Click += (_, _) =>
            {
                settings.ClusterTfSec = f.TfSec;
                settings.ClusterWave = Math.Max(1, f.Wave);
                // Snaps the preset's days to the nearest Decays entry. For 150 days, 100 and 200
                // are both 50 away; OrderBy is stable, so the earlier entry, 100, wins.
                settings.ClusterDays = Decays.OrderBy(d => Math.Abs(d - f.Days)).First();
                // Settings are written first, so the wave ValueChanged handler finds an equal
                // value and skips its own save.
                _wave.Value = settings.ClusterWave;
                _days.SelectedIndex = Array.IndexOf(Decays, settings.ClusterDays);
                OnSettingsChanged();
            };
            legend.Children.Add(row);
        }
        // The notice appears only when Program.Debug is false.
        if (!Program.Debug)
            legend.Children.Add(new TextBlock
            {
                Text = RulesLoc.ClusterOff,
                Classes = { "ctlLabel" }, FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 10, 6, 0)
            });
        var sideWrap = new Border
        {
            Width = 220,
            Child = new ScrollViewer { Content = legend },
            Background = global::Charting.Theme.WithAlpha(Colors.Black, 0.18),
            BorderBrush = global::Charting.Theme.Edge,
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        DockPanel.SetDock(sideWrap, Dock.Left);
        Children.Add(sideWrap);
        Children.Add(_chart);
        // Runs after every timeframe button exists, so the stored timeframe is highlighted from
        // the start.
        Paint();
    }

    /// <summary>График кластерного анализа.</summary>
    public LineChart Chart => _chart;

    private static string FormatTf(int sec)
    {
        // Minutes and hours use integer division: 900 gives "15m", 14400 gives "4h", 5400 gives
        // "1h". Any value of 86400 or more gets the daily label.
        if (sec < 86400)
            return sec < 3600 ? $"{sec / 60}m" : $"{sec / 3600}h";
        return RulesLoc.ClusterDailyTf;
    }

    private void PopulateInstruments()
    {
        // Watchlist entries are uppercased, and the stored symbol is not. A stored "btc" is
        // therefore not found in ["BTC"] and gets inserted as a separate entry.
        var symbols = _manager.GetSettings().Watchlist
            .Select(s => s.ToUpperInvariant()).ToList();
        // With no stored symbol, the first watchlist entry is used. With an empty watchlist too,
        // the result is "" and the list stays empty.
        var current = _manager.GetSettings().ClusterSymbol.Length > 0
            ? _manager.GetSettings().ClusterSymbol
            : symbols.FirstOrDefault() ?? "";
        // Keeps a stored symbol that has left the watchlist selectable by putting it first.
        if (current.Length > 0 && !symbols.Contains(current))
            symbols.Insert(0, current);
        _symbol.ItemsSource = symbols;
        _symbol.SelectedItem = current;
    }

    private void Paint()
    {
        foreach (var (b, sec) in _tfButtons)
            b.Classes.Set("active", sec == _manager.GetSettings().ClusterTfSec);
    }

    private void Persist()
    {
        // A failed save is swallowed, so the UI keeps working and the change stays in memory only.
        try { _manager.GetSettings().Save(); } catch { }
    }

    private void OnSettingsChanged()
    {
        Paint();
        Persist();
        // ResetView, unlike the toggles' InvalidateVisual, reframes the chart for the new symbol,
        // timeframe, wave or depth.
        _chart.ResetView();
    }
}
