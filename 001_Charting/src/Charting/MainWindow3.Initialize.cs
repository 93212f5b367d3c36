/*
 * Builds small modal dialogs for text entry and market-order confirmation, runs the window's
 * startup sequence, and defines helper classes that bind settings editors to the settings object.
 * Each dialog is built in code. A button handler sets a captured local and closes the window, and
 * the awaited ShowDialog then returns that value. InitializeAsync loads state and applies the last
 * symbol. Depending on Program flags, it then selects the desk, starts the report sink and
 * indicator cache, starts the refresh timer and launches a command or confirm task. The preset
 * editor checks every row before it replaces the preset list and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Flow.Terminal;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Returns the edited text only when OK is clicked. Cancel, Escape or closing the window leaves
    /// the result null, so callers can tell "cancelled" from an empty entry.
    /// </summary>
    private async Task<string?> RequestInputAsync(string title, string initial)
    {
        var input = new TextBox { Text = initial, MinWidth = 260 };
        var ok = new Button { Content = StringTable.OK(), IsDefault = true }; ok.Classes.Add("small");
        var cancel = new Button { Content = StringTable.Cancel(), IsCancel = true }; cancel.Classes.Add("small");
        var dlg = new Window
        {
            Title = title, Width = 320, SizeToContent = SizeToContent.Height, CanResize = false,
            Background = global::Charting.Theme.Canvas, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Thickness(14), Spacing = 10,
                Children = { input, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok } } } },
        };
        string? result = null;
        // The result is assigned before Close, so it is already set when the awaited ShowDialog
        // completes.
        ok.Click += (_, _) => { result = input.Text; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        // Focusing and selecting all once the dialog has opened lets typing replace the initial
        // text straight away.
        dlg.Opened += (_, _) => { input.Focus(); input.SelectAll(); };
        await dlg.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// A positive side means buy; zero or negative means sell. When ConfirmMarketOrders is off, no
    /// dialog is shown and the result is true.
    /// </summary>
    private async Task<bool> ConfirmOrdersAsync(int side)
    {
        if (!appState.GetSettings().ConfirmMarketOrders) return true;
        var dlg = new Window
        {
            Width = 360, Height = 140, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, Title = StringTable.ConfirmTitle(), Background = global::Charting.Theme.Surface,
        };
        var yes = new Button { Content = side > 0 ? StringTable.BuyMarket() : StringTable.SellMarket() };
        yes.Classes.Add(side > 0 ? "btn-buy" : "btn-sell");
        var no = new Button { Content = StringTable.Cancel() };
        // Stays false unless the buy/sell button is clicked, so Cancel or closing the window
        // counts as a refusal.
        bool confirmed = false;
        yes.Click += (_, _) => { confirmed = true; dlg.Close(); };
        no.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 14,
            Children =
            {
                new TextBlock { Text =
                    $"{(side > 0 ? StringTable.BuyMarket() : StringTable.SellMarket())} {appState.OrderQuantity()} {appState.Symbol}{StringTable.MarketFillNote()}" },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { yes, no } },
            },
        };
        await dlg.ShowDialog(this);
        return confirmed;
    }

    private async Task InitializeAsync()
    {
        // isClosing serves as a run-once guard here: the first call sets it, and any later call
        // returns at once.
        if (isClosing) return;
        isClosing = true;
        await appState.LoadAsync();
        appState.SetSymbol(appState.GetSettings().LastSymbol);
        // Desk selection and the report sink run only when there are no inputs and Debug is off.
        if (!Program.HasInputs && !Program.Debug)
            SelectDesk(appState.GetSettings().ActiveDesk, false);
        if (!Program.HasInputs && !Program.Debug)
            appState.ReportSink = McpServer.TryStart(appState);
        if (!Program.Debug)
        {
            try
            {
                // Any exception while creating the cache or attaching the handler is swallowed so
                // startup continues. The handler is attached before the background run starts.
                var invoker = new SafeInvoker<IndicatorCache>();
                appState.Reports = new IndicatorCache(appState.GetSettings());
                appState.Reports.AddChangedHandler(OnIndicatorsChanged);
                invoker.Target = appState.Reports;
                // Not awaited: TryInvoke runs on a thread-pool thread while startup goes on.
                Task.Run(invoker.TryInvoke);
            }
            catch { }
        }
        refreshTimer.Start();
        if (Program.Verbose && appState.IsConnected())
            LoadDataAsync();
        // outputPath takes precedence over SourcePath. Neither task is awaited.
        if (Program.outputPath != null)
            ProcessCommandAsync(Program.outputPath);
        else if (Program.SourcePath != null)
            ConfirmAsync(Program.SourcePath, Program.TargetPath);
    }

    private sealed class HotkeyRow
    {
        public string HotkeyName = null!;
        public SettingsContext Owner = null!;

        internal string GetHotkey()
        {
            // A missing entry reads as StringTable.Empty() rather than null.
            if (!Owner.Settings.Hotkeys.TryGetValue(HotkeyName, out var value))
                return StringTable.Empty();
            return value;
        }

        internal void SetHotkey(string value)
        {
            // An empty value is stored as-is, which clears the hotkey. A non-empty value that
            // KeyGesture.Parse rejects is dropped, and the previous setting stays.
            value = value.Trim();
            if (value.Length > 0)
            {
                try { KeyGesture.Parse(value); }
                catch { return; }
            }
            Owner.Settings.Hotkeys[HotkeyName] = value;
        }
    }

    private sealed class AlertSoundHandler
    {
        public ComboBox SoundComboBox = null!;
        public SettingsContext Owner = null!;

        internal void OnSoundSelected(object? sender, SelectionChangedEventArgs e)
        {
            // Only string items are accepted; any other selection leaves the sound unchanged.
            if (SoundComboBox.SelectedItem is string name) Owner.Settings.AlertSoundName = name;
        }
    }

    private sealed class FractalPresetRow
    {
        public FractalPresetDef Preset = null!;

        internal string ToText() =>
            $"{Preset.Name}{StringTable.PresetFieldSeparator()}{Preset.TfSec}{StringTable.PresetFieldSeparator()}{Preset.Wave}{StringTable.PresetFieldSeparator()}{Preset.Days}";

        internal void ParseText(string text)
        {
            // Splits on '|', so text from ToText parses back only when the separator string is
            // that character.
            string[] parts = text.Split('|').Select(s => s.Trim()).ToArray();
            // Any count other than four fields leaves the preset unchanged.
            if (parts.Length != 4) return;
            Preset.Name = parts[0].Length > 0 ? parts[0] : Preset.Name;
            // Unreadable fields keep their current value through the ParseNumber fallback, then a
            // floor is applied. For example, if ParseNumber reads "2" and "0", TfSec becomes 5 and
            // Wave becomes 1.
            Preset.TfSec = Math.Max(5, (int)ParseNumber(parts[1], Preset.TfSec));
            Preset.Wave = Math.Max(1, (int)ParseNumber(parts[2], Preset.Wave));
            Preset.Days = Math.Max(1, (int)ParseNumber(parts[3], Preset.Days));
        }
    }

    private sealed class FractalPresetEditor
    {
        public List<string> ChartNames = null!;
        /// <summary>
        /// Each tuple holds one row's editors plus its panel. Rows and Container.Children must be
        /// kept in step.
        /// </summary>
        public List<(TextBox Name, ComboBox Duration, TextBox Wave, TextBox Days, Control Row)> Rows = null!;
        public StackPanel Container = null!;
        public AppSettings Settings = null!;
        public Window Window = null!;
        public TextBlock StatusText = null!;
        public MainWindow3 Owner = null!;

        internal void AddRow(string name, int tfSec, int wave, int days)
        {
            // Looks up the duration by seconds. If none matches, it falls back to the 300-second
            // entry; if that is also absent, di is -1 and the combo shows no selection.
            int di = Array.FindIndex(PresetDurations, d => d.Item2 == tfSec);
            if (di < 0) di = Array.FindIndex(PresetDurations, d => d.Item2 == 300);
            var txtName = new TextBox { Text = name, Width = 200 };
            var drp = new ComboBox { ItemsSource = ChartNames, SelectedIndex = di, Width = 80 };
            var txtWave = new TextBox { Text = wave.ToString(), Width = 60 };
            var txtDays = new TextBox { Text = days.ToString(), Width = 60 };
            var rem = new Button { Content = StringTable.RemoveSymbol() }; rem.Classes.Add("small");
            ToolTip.SetTip(rem, StringTable.RemoveThisPreset());
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(txtName); row.Children.Add(drp);
            row.Children.Add(txtWave); row.Children.Add(txtDays); row.Children.Add(rem);
            var entry = (txtName, drp, txtWave, txtDays, (Control)row);
            // The captured tuple and panel let the button remove exactly its own row from both
            // lists.
            rem.Click += (_, _) => { Rows.Remove(entry); Container.Children.Remove(row); };
            Rows.Add(entry);
            Container.Children.Add(row);
        }

        internal void OnAddClicked(object? sender, RoutedEventArgs e)
        {
            // Names use Rows.Count + 1. After a removal this can repeat an existing name, which
            // the duplicate check in OnSaveClicked catches.
            AddRow($"{StringTable.DefaultPresetPrefix()}{Rows.Count + 1}", 900, 10, 100);
        }

        internal void OnDefaultClicked(object? sender, RoutedEventArgs e)
        {
            // Takes BarSeconds when ChartView equals StringTable.Candle(), otherwise
            // CandleSeconds. Non-positive wave or days fall back to 10 and 100.
            var currentTf = Settings.ChartView == StringTable.Candle() ? Settings.BarSeconds : Settings.CandleSeconds;
            var curWave = Settings.FractalWave > 0 ? Settings.FractalWave : 10;
            var curDays = Settings.FractalDays > 0 ? Settings.FractalDays : 100;
            // The label uses the matching duration name when one exists, otherwise the seconds
            // count plus the suffix.
            AddRow($"{StringTable.CurrentPresetPrefix()}{PresetDurations.FirstOrDefault(d => d.Item2 == currentTf).Item1 ?? currentTf + StringTable.SecondsSuffix()}{StringTable.WaveLabel()}{curWave}",
                currentTf, curWave, curDays);
        }

        internal void OnCancelClicked(object? sender, RoutedEventArgs e)
        {
            Window.Close();
        }

        internal void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            var result = new List<FractalPresetDef>();
            // Checks run in row order and stop at the first bad row, showing a status message. In
            // that case nothing is stored or saved.
            foreach (var (TxtName, Drp, TxtWave, TxtDays, _) in Rows)
            {
                string nm = (TxtName.Text ?? StringTable.Empty()).Trim();
                if (nm.Length == 0) { StatusText.Text = StringTable.PresetNameEmpty(); return; }
                // The comparison ignores case, so "Fast" and "fast" count as duplicates.
                if (result.Any(p => p.Name.Equals(nm, StringComparison.OrdinalIgnoreCase)))
                { StatusText.Text = StringTable.DuplicateNameColon() + nm; return; }
                if (!int.TryParse(TxtWave.Text, out int wave) || wave < 1 || wave > 200)
                { StatusText.Text = nm + StringTable.Within1To200Days(); return; }
                if (!int.TryParse(TxtDays.Text, out int days) || days < 1 || days > 400)
                { StatusText.Text = nm + StringTable.Within1To400(); return; }
                // A SelectedIndex of -1 is clamped to the first duration.
                result.Add(new FractalPresetDef { Name = nm, TfSec = PresetDurations[Math.Max(0, Drp.SelectedIndex)].Item2, Wave = wave, Days = days });
            }
            Settings.FractalPresets = result;
            // Null when there are no rows; the history length then stays as it is.
            int? maxWindowDays = result.Max(p => (int?)p.Days);
            // History must cover the longest window plus 20 days, and is only ever raised. For
            // example, a maximum of 100 days against 90 of history raises it to 120, and 395 days
            // caps it at 400.
            if (maxWindowDays.HasValue && maxWindowDays.Value + 20 > Settings.FractalHistoryDays)
            {
                Settings.FractalHistoryDays = Math.Min(400, maxWindowDays.Value + 20);
                Owner.appState.GetFractalSettings().SetHistoryDays(Settings.FractalHistoryDays);
            }
            // A failed save is ignored. The in-memory presets still change, the lists refresh and
            // the window closes.
            try { Settings.Save(); } catch { }
            Owner.RefreshPresetLists();
            Window.Close();
        }
    }
}
