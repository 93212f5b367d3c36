/*
 * Nested handler classes for a custom-drawn Avalonia main window: each class holds the values a
 * click or selection event needs in public fields and exposes the method wired to that event.
 * Handlers reach the window through an Owner back-reference, sometimes two levels deep
 * (handler.Owner.Owner). Most settings handlers follow one order: write a value into
 * appState.GetSettings(), set or clear a style class on the related buttons, call RefreshVisuals
 * or redraw, then Save with any exception ignored. Title-bar dragging and maximize, chart option
 * toggles, a secondary chart's symbol and timeframe, and the drawing-tool bar are all handled
 * here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Avalonia.Interactivity;
using App.Resources;
using App.Views;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Bundles a page path with an optional follow-up, so the page is selected first and OnComplete
    /// runs only after SelectPage returns.
    /// </summary>
    private sealed class DeferredCallAction
    {
        public string FilePath;
        public Action OnComplete;
        public MenuBuilder Owner;

        internal void Run()
        {
            // Owner is the MenuBuilder; its own Owner is the window that does the page switch.
            Owner.Owner.SelectPage(FilePath);
            OnComplete?.Invoke();
        }
    }

    /// <summary>
    /// Holds two values for two separate callbacks: ApplyState uses ThemeKey and ShowMessage uses
    /// Message, so each field only matters to its own method.
    /// </summary>
    private sealed class ThemeStateApplier
    {
        public string ThemeKey;
        public string Message;
        public MenuBuilder Owner;

        internal void ApplyState()
        {
            // The page selection comes first so the preview tab is opened on the page that
            // StringTable.Ec() names.
            Owner.Owner.SelectPage(StringTable.Ec());
            Owner.Owner.layoutListener.ShowPreviewTab(ThemeKey);
        }

        internal void ShowMessage()
        {
            Owner.Owner.ApplyOptionsView(Message);
        }
    }

    /// <summary>
    /// Carries one string from the menu into the chart style's SelectPeriod call.
    /// </summary>
    private sealed class ForwardToStore
    {
        public string Value;
        public MenuBuilder Owner;

        internal void Forward()
        {
            Owner.Owner.chartStyle.SelectPeriod(Value);
        }
    }

    /// <summary>
    /// Carries one string from the menu into the candle setting's OpenTab call.
    /// </summary>
    private sealed class ForwardToSink
    {
        public string Value;
        public MenuBuilder Owner;

        internal void Forward()
        {
            Owner.Owner.candleSetting.OpenTab(Value);
        }
    }

    /// <summary>
    /// Wraps an IAiChat so its Initialize call can be handed out as a parameterless method.
    /// </summary>
    private sealed class SafeInvoker<T> where T : IAiChat
    {
        public T Target;

        internal void TryInvoke()
        {
            // Any exception from Initialize() is swallowed, so a failure there never reaches the caller.
            try
            {
                Target.Initialize();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Title-bar behaviour for the window: dragging, double-click maximize, the account combo and
    /// the caption buttons. Host bounds the visual-tree walk, ButtonPanel receives new caption
    /// buttons, and MaximizeButton is the button whose glyph follows the window state.
    /// </summary>
    private sealed class TitleBarHandler
    {
        public MainWindow3 Owner;
        public Grid Host;
        public StackPanel ButtonPanel;
        public Button MaximizeButton;

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only drag from non-button areas
            var source = e.Source;
            // A TextBlock that sits inside a Button's content still passes this type test, which
            // is why the ancestor walk below is also needed.
            if (!(source is Grid || source is StackPanel || source is Border ||
                  source is TextBlock)) return;
            // Only respond to left-button-pressed (exclude right-click and middle-click)
            if (!e.GetCurrentPoint(Owner).Properties.IsLeftButtonPressed) return;
            // Skip if the event originated from a button/combo/textbox
            for (Visual visual = e.Source as Visual; visual != null && visual != Host;
                 visual = visual.GetVisualParent())
            {
                // The walk climbs from the source to Host, or to the root if Host is not an
                // ancestor, so a press anywhere inside one of these controls never starts a drag.
                if (visual is ComboBox or Button or TextBox) return;
            }
            // Double-click toggles maximize
            if (e.ClickCount == 2)
            {
                // A double-click returns here without calling BeginMoveDrag, so the second press
                // of a double-click does not start a move.
                Owner.WindowState = Owner.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                return;
            }
            // Only a single left press on bare title-bar surface reaches the drag.
            Owner.BeginMoveDrag(e);
        }

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only an AccountChoice item switches the account. Clearing the selection or a foreign item does
            // nothing.
            if (Owner.localeCombo.SelectedItem is AccountChoice account)
            {
                Owner.appState.SelectAccount(account.Id);
                Owner.RefreshVisuals();
            }
        }

        /// <summary>
        /// Buttons are appended to ButtonPanel in call order, so the order of calls decides the
        /// left-to-right order of the caption buttons.
        /// </summary>
        internal Button CreateTitleButton(string content, string tip, Action onClick, bool isClose = false)
        {
            var button = new Button
            {
                Content = content,
                Width = 46,
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new(0),
                CornerRadius = new(0),
                FontSize = 13,
            };
            button.Classes.Add(StringTable.W());
            // The close button gets a second style class on top of the shared caption-button
            // class.
            if (isClose) button.Classes.Add(StringTable.w());
            ToolTip.SetTip(button, tip);
            // The lambda ignores sender and args; onClick must be non-null or the click throws.
            button.Click += (s, args) => onClick();
            ButtonPanel.Children.Add(button);
            return button;
        }

        internal void Minimize()
        {
            Owner.WindowState = WindowState.Minimized;
        }

        internal void ToggleMaximize()
        {
            Owner.WindowState = Owner.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        /// <summary>
        /// Keeps the maximize button's glyph and tooltip in line with the window state, whether it
        /// changed through this button, a double-click or the platform.
        /// </summary>
        internal void OnWindowStateChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // This handler receives every property change on the window, so anything other than
            // WindowState is ignored.
            if (e.Property != Window.WindowStateProperty) return;
            bool maximized = Owner.WindowState == WindowState.Maximized;
            MaximizeButton.Content = maximized ? StringTable.aCq() : StringTable.eP();
            ToolTip.SetTip(MaximizeButton, maximized ? StringTable.aCR() : StringTable.ep());
        }
    }

    /// <summary>
    /// Binds a page command string to a routed-event handler that selects that page.
    /// </summary>
    private sealed class TitleBarCommand
    {
        public string Command;
        public TitleBarHandler Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.SelectPage(Command);
        }
    }

    /// <summary>
    /// Adapts a plain Action to the (sender, RoutedEventArgs) handler shape; the event arguments
    /// are dropped.
    /// </summary>
    private sealed class ActionHandler
    {
        public Action Callback;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Callback();
        }
    }

    /// <summary>
    /// Backs the chart toolbar and settings controls. It keeps the combos and button lists whose
    /// style classes must be refreshed after a setting changes, plus a cached preset predicate.
    /// </summary>
    private sealed class SettingsPanel
    {
        public MainWindow3 Owner;
        public ComboBox PresetCombo;
        public List<Button> ClusterButtons;
        public Button ZoneToolsButton;
        public Button ToggleButton;
        public ComboBox PriceCompareCombo;
        public ComboBox PriceCompareModeCombo;
        public List<(Button, string)> ChartLayoutButtons;
        /// <summary>
        /// Filled on the first preset change with MatchesSelectedPreset and reused afterwards; if
        /// something else sets it first, that predicate is used instead.
        /// </summary>
        public Func<Flow.Terminal.FractalPresetDef, bool> PresetMatcher;

        internal void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            Owner.ShowWatchlist();
        }

        internal void OnPresetChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events raised while the window is busy are ignored, so programmatic combo
            // updates do not write settings.
            if (Owner.isBusy) return;
            var preset = Owner.appState.GetSettings().FractalPresets.FirstOrDefault(
                PresetMatcher ??= MatchesSelectedPreset);
            // No preset matches the combo text, including a cleared selection: the preset name is
            // set to StringTable.E(), wave and days drop to 0, and nothing is saved.
            if (preset == null)
            {
                Owner.appState.GetSettings().FractalPreset = StringTable.E();
                Owner.appState.GetSettings().FractalWave = 0;
                Owner.appState.GetSettings().FractalDays = 0;
                Owner.RefreshVisuals();
                return;
            }
            Owner.appState.GetSettings().FractalPreset = preset.Name;
            // Wave and days are clamped to at least 1, so a preset with Wave 0 stores 1 while Wave
            // 5 stores 5.
            Owner.appState.GetSettings().FractalWave = Math.Max(1, preset.Wave);
            Owner.appState.GetSettings().FractalDays = Math.Max(1, preset.Days);
            Owner.appState.GetSettings().FractalLens = StringTable.ex();
            // Only overflow buttons whose string Tag equals the newly set lens keep the marked
            // class; buttons with no string Tag are cleared.
            foreach (var button in Owner.overflowButtons)
                button.Classes.Set(StringTable.V(),
                    button.Tag is string tag && tag == StringTable.ex());
            // The view is switched only when it differs, which avoids a redundant ApplyChartView
            // call.
            if (Owner.appState.GetSettings().ChartView != StringTable.ar()) Owner.ApplyChartView(StringTable.ar());
            Owner.SetTimeframe(preset.TfSec);
            // The settings are saved last, after the timeframe change; a failed save is swallowed
            // and the in-memory settings stay applied.
            try
            {
                Owner.appState.GetSettings().Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares names by string equality; a null or non-string selection matches only a preset
        /// whose Name is null.
        /// </summary>
        internal bool MatchesSelectedPreset(Flow.Terminal.FractalPresetDef preset)
        {
            return preset.Name == PresetCombo.SelectedItem as string;
        }

        /// <summary>
        /// async void, so the awaited work runs after the click handler has returned and an
        /// exception from it is not seen by the caller.
        /// </summary>
        internal async void OnReloadClicked(object sender, RoutedEventArgs e)
        {
            await Owner.ChartController();
        }

        internal bool IsLensNotDefault()
        {
            return Owner.appState.GetSettings().FractalLens != StringTable.aS();
        }

        /// <summary>
        /// Creates a button whose marked class mirrors a boolean setting, adds it to panel and
        /// returns it for callers that need to update it later.
        /// </summary>
        internal Button AddToggleButton(Panel panel, string content, Func<bool> getState, Action<bool> setState,
            string tip = null)
        {
            var button = new Button { Content = content };
            button.Classes.Add(StringTable.X());
            // The initial class is taken from getState so the button starts out matching the
            // stored setting.
            button.Classes.Set(StringTable.V(), getState());
            button.Click += (s, args) =>
            {
                // The state is read back after setState instead of using the flipped value, so the
                // class shows what the setter actually stored.
                setState(!getState());
                button.Classes.Set(StringTable.V(), getState());
                Owner.RefreshVisuals();
            };
            if (tip != null) ToolTip.SetTip(button, tip);
            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The Get/Set pairs below each read or write one settings flag and match the
        /// Func&lt;bool&gt;/Action&lt;bool&gt; shapes that AddToggleButton and ToggleBinding2 take.
        /// </summary>
        internal bool GetShowOptionsLevels()
        {
            return Owner.appState.GetSettings().ShowOptionsLevelsOnChart;
        }

        internal void SetShowOptionsLevels(bool value)
        {
            Owner.appState.GetSettings().ShowOptionsLevelsOnChart = value;
        }

        internal bool GetSessionLevels()
        {
            return Owner.appState.GetSettings().Chart.SessionLevels;
        }

        internal void SetSessionLevels(bool value)
        {
            Owner.appState.GetSettings().Chart.SessionLevels = value;
        }

        internal bool GetVwapBands()
        {
            return Owner.appState.GetSettings().Chart.VwapBands;
        }

        internal void SetVwapBands(bool value)
        {
            Owner.appState.GetSettings().Chart.VwapBands = value;
        }

        internal bool GetShowTpo()
        {
            return Owner.appState.GetSettings().ShowTpo;
        }

        internal void SetShowTpo(bool value)
        {
            Owner.appState.GetSettings().ShowTpo = value;
        }

        internal bool GetShowHeatmap()
        {
            return Owner.appState.GetSettings().ShowHeatmap;
        }

        internal void SetShowHeatmap(bool value)
        {
            Owner.appState.GetSettings().ShowHeatmap = value;
        }

        internal bool GetShowBubbles()
        {
            return Owner.appState.GetSettings().ShowBubbles;
        }

        internal void SetShowBubbles(bool value)
        {
            Owner.appState.GetSettings().ShowBubbles = value;
        }

        internal bool GetShowOptFlow()
        {
            return Owner.appState.GetSettings().ShowOptFlow;
        }

        internal void SetShowOptFlow(bool value)
        {
            Owner.appState.GetSettings().ShowOptFlow = value;
        }

        internal bool GetShowDeltaRow()
        {
            return Owner.appState.GetSettings().ShowDeltaRow;
        }

        internal void SetShowDeltaRow(bool value)
        {
            Owner.appState.GetSettings().ShowDeltaRow = value;
        }

        internal bool GetVpPrevRth()
        {
            return Owner.appState.GetSettings().VpPrevRth;
        }

        internal void SetVpPrevRth(bool value)
        {
            Owner.appState.GetSettings().VpPrevRth = value;
        }

        internal bool GetVpOvn()
        {
            return Owner.appState.GetSettings().VpOvn;
        }

        internal void SetVpOvn(bool value)
        {
            Owner.appState.GetSettings().VpOvn = value;
        }

        internal bool GetVpRth()
        {
            return Owner.appState.GetSettings().VpRth;
        }

        internal void SetVpRth(bool value)
        {
            Owner.appState.GetSettings().VpRth = value;
        }

        /// <summary>
        /// Flips the chart pane's IsBusy flag and marks ToggleButton from the flag's new value.
        /// </summary>
        internal void OnBubblesToggled(object sender, RoutedEventArgs e)
        {
            Owner.chartPane.SetIsBusy(!Owner.chartPane.IsBusy());
            ToggleButton.Classes.Set(StringTable.V(), Owner.chartPane.IsBusy());
        }

        internal void OnCvdToggled(object sender, RoutedEventArgs e)
        {
            // The flag is flipped in settings and ApplyCvdVisibility applies it; no save happens
            // here.
            Owner.appState.GetSettings().ShowCvd = !Owner.appState.GetSettings().ShowCvd;
            Owner.ApplyCvdVisibility();
        }

        internal void OnCvdCompareChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection or the entry equal to StringTable.FV() both store StringTable.E();
            // any other string is stored as it is.
            Owner.appState.GetSettings().CvdCompare = Owner.chartCombo.SelectedItem as string is { } selected && selected != StringTable.FV() ? selected : StringTable.E();
            Owner.RefreshVisuals();
        }

        internal void OnPriceCompareChanged(object sender, SelectionChangedEventArgs e)
        {
            Owner.appState.GetSettings().PriceCompare = PriceCompareCombo.SelectedItem as string is { } selected && selected != StringTable.FV() ? selected : StringTable.E();
            Owner.RefreshVisuals();
        }

        internal void OnPriceCompareModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection falls back to StringTable.au().
            Owner.appState.GetSettings().PriceCompareMode = PriceCompareModeCombo.SelectedItem as string ?? StringTable.au();
            Owner.RefreshVisuals();
        }

        /// <summary>
        /// Both dialogs below open only when appState.Reports is set; otherwise the click does
        /// nothing.
        /// </summary>
        internal void OnShowPrimaryDialog(object sender, RoutedEventArgs e)
        {
            if (Owner.appState.Reports != null)
            {
                new ScriptEditorWindow(Owner.appState.Reports).Show(Owner);
            }
        }

        internal void OnShowSecondaryDialog(object sender, RoutedEventArgs e)
        {
            if (Owner.appState.Reports != null)
                new MainWindow(Owner.appState, Owner.chartPane).Show(Owner);
        }

        internal void OnShowSettingsDialog(object sender, RoutedEventArgs e)
        {
            // RefreshVisuals is passed to the settings window as a callback, so changes made there
            // can redraw this window.
            new SettingsWindow(Owner.appState.GetSettings(), Owner.RefreshVisuals).Show(Owner);
        }

        internal async void OnCopyClicked(object sender, RoutedEventArgs e)
        {
            // Without an active instrument nothing is copied or logged.
            if (Owner.chartPane.ActiveInstrument is not { } instrument) return;
            var items = ClipboardFormatter.GetPriceLines(Owner.appState, instrument);
            var clipboard = TopLevel.GetTopLevel(Owner)?.Clipboard;
            // The clipboard can be null when there is no top level, in which case the text is
            // skipped but the log entry below is still written.
            if (clipboard != null)
                await clipboard.SetTextAsync(ClipboardFormatter.Format(instrument.GetInfo().Sym, items));
            // The log text is the number of price lines followed by the StringTable.aOO() suffix,
            // e.g. 4 lines gives "4" plus that suffix.
            Owner.appState.GetState().Log(StringTable.Ji(), items.Count + StringTable.aOO());
        }

        internal void OnShowAlertDialog(object sender, RoutedEventArgs e)
        {
            new MainWindow4(Owner.appState).Show(Owner);
        }

        /// <summary>
        /// Resets the view on the chart pane, the chart panel and the page state, one after
        /// another.
        /// </summary>
        internal void OnResetDefaults(object sender, RoutedEventArgs e)
        {
            Owner.chartPane.ResetView();
            Owner.chartPanel.ResetView();
            Owner.pageState.ResetView();
        }

        /// <summary>
        /// The null-conditional skips the update while secondaryButton has not been created.
        /// </summary>
        internal void RefreshToggleState()
        {
            Owner.secondaryButton?.Classes.Set(StringTable.V(), Owner.chartPane.IsBusy());
        }
    }

    /// <summary>
    /// Per-button handler that applies one chart view name to the window.
    /// </summary>
    private sealed class ChartViewHandler
    {
        public string ViewName;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.ApplyChartView(ViewName);
        }
    }

    /// <summary>
    /// Per-button handler that applies one timeframe, stored in whole units, through the window's
    /// SetTimeframe.
    /// </summary>
    private sealed class TimeframeHandler
    {
        public int Timeframe;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.SetTimeframe(Timeframe);
        }
    }

    /// <summary>
    /// Per-button handler for one fractal lens; unlike preset changes it does not save settings.
    /// </summary>
    private sealed class FractalLensHandler
    {
        public string Lens;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.appState.GetSettings().FractalLens = Lens;
            // Marks only the overflow button whose string Tag equals this lens, so exactly the
            // matching buttons stay highlighted.
            foreach (var button in Owner.Owner.overflowButtons)
                button.Classes.Set(StringTable.V(),
                    button.Tag is string tag && tag == Lens);
            Owner.Owner.RefreshVisuals();
        }
    }

    /// <summary>
    /// Per-button handler for one cluster setting; ClusterButton is the button it belongs to.
    /// </summary>
    private sealed class FractalClusterHandler
    {
        public string Clusters;
        public Button ClusterButton;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.appState.GetSettings().FractalClusters = Clusters;
            // Buttons are compared by reference, so only this handler's own button in
            // ClusterButtons is marked.
            foreach (var button in Owner.ClusterButtons)
                button.Classes.Set(StringTable.V(), button == ClusterButton);
            Owner.Owner.RefreshVisuals();
            try { Owner.Owner.appState.GetSettings().Save(); } catch { }
        }
    }

    /// <summary>
    /// Same flip-and-reread logic as AddToggleButton, held in fields so it can be attached as a
    /// routed-event handler.
    /// </summary>
    private sealed class ToggleBinding2
    {
        public Action<bool> OnChanged;
        public Func<bool> GetState;
        public Button Button;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            // OnChanged receives the negated current state; the button class then reflects the
            // re-read value.
            OnChanged(!GetState());
            Button.Classes.Set(StringTable.V(), GetState());
            Owner.Owner.RefreshVisuals();
        }
    }

    /// <summary>
    /// Toggles one zone tool inside the comma-separated ZoneTools setting and keeps its menu check
    /// mark and the tools button in line with the result.
    /// </summary>
    private sealed class ZoneToolHandler
    {
        public string ZoneTool;
        public MenuItem ZoneMenuItem;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            // Empty entries are dropped and duplicates collapse, so ",a,,a" becomes the set {a}.
            var tools = Owner.Owner.appState.GetSettings().ZoneTools
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet();
            // Remove returns false when the tool is absent, so the tool is added instead: toggling
            // "b" in {a,b} gives {a}, toggling "c" gives {a,b,c}.
            if (!tools.Remove(ZoneTool)) tools.Add(ZoneTool);
            // The set is written back with the StringTable.cK() separator, while it is read back
            // by splitting on ','.
            Owner.Owner.appState.GetSettings().ZoneTools = string.Join(StringTable.cK(), tools);
            ZoneMenuItem.IsChecked = tools.Contains(ZoneTool);
            // The tools button stays marked while at least one zone tool is active.
            Owner.ZoneToolsButton.Classes.Set(StringTable.V(), tools.Count > 0);
            Owner.Owner.RefreshVisuals();
        }
    }

    /// <summary>
    /// Per-button handler for one chart layout; layout names are compared as strings to pick the
    /// marked button.
    /// </summary>
    private sealed class ChartLayoutHandler
    {
        public string Layout;
        public SettingsPanel Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Owner.appState.GetSettings().ChartLayout = Layout;
            foreach (var (button, layout) in Owner.ChartLayoutButtons)
                button.Classes.Set(StringTable.V(), layout == Layout);
            // The charts are re-laid out before the save, so a failed save does not keep the new
            // layout from showing.
            Owner.Owner.LayoutCharts();
            try { Owner.Owner.appState.GetSettings().Save(); } catch { }
        }
    }

    /// <summary>
    /// Drives a secondary chart panel: the symbol combo and timeframe buttons write into the
    /// ExtraChart settings object and update its ChartPane directly.
    /// </summary>
    private sealed class SymbolSelector
    {
        public ComboBox SymbolCombo;
        public Flow.Terminal.ExtraChart Chart;
        public ChartPane Pane;
        public MainWindow3 Owner;
        public List<(Button, int)> Buttons;

        internal void OnSymbolChanged(object sender, SelectionChangedEventArgs e)
        {
            var symbol = SymbolCombo.SelectedItem as string;
            // A cleared selection leaves the chart on its current symbol.
            if (symbol == null) return;
            Chart.Symbol = symbol;
            Pane.a = symbol;
            Pane.ResetView();
            // Persist the chosen symbol so the panel reopens on it.
            try { Owner.appState.GetSettings().Save(); } catch { }
        }

        /// <summary>
        /// Hands the panel's symbol to the app-wide state; changing the combo alone does not do
        /// this.
        /// </summary>
        internal void OnSymbolApplied(object sender, RoutedEventArgs e) => Owner.appState.SetSymbol(Chart.Symbol);
    }

    /// <summary>
    /// Per-button handler for one timeframe of the secondary chart, in seconds.
    /// </summary>
    private sealed class TimeframeSelector
    {
        public int Seconds;
        public SymbolSelector Owner;

        internal void Execute(object sender, RoutedEventArgs e)
        {
            Owner.Chart.TfSec = Seconds;
            // The view takes the bar length in milliseconds.
            Owner.Pane.SetBarInterval(Seconds * 1000L);
            // Only the button whose timeframe equals Seconds is marked, e.g. choosing 300 marks
            // the 300 s button and clears the others.
            foreach (var (button, timeframe) in Owner.Buttons)
                button.Classes.Set(StringTable.V(), timeframe == Seconds);
            // The pane is redrawn before the save so the new bar length shows even if saving
            // fails.
            Owner.Pane.InvalidateVisual();
            try { Owner.Owner.appState.GetSettings().Save(); } catch { }
        }
    }

    /// <summary>
    /// Drawing-tool bar next to a chart. Its buttons mirror the chart's tool state, and
    /// LastClickTime arms the two-click clear confirmation.
    /// </summary>
    private sealed class DrawToolsBar
    {
        public StackPanel ButtonPanel;
        public ChartPane Chart;
        public List<(Button, Flow.Terminal.Controls.DrawTool)> DrawToolButtons;
        public Button ToolsToggleButton;
        public (Flow.Terminal.Controls.DrawTool, string)[] DrawTools;
        public Button LevelsButton;
        public Button SessionButton;
        public Button VwapButton;
        /// <summary>
        /// DateTime.MinValue is the unarmed state; any first click is then far more than 3 s after
        /// it.
        /// </summary>
        public DateTime LastClickTime;
        public Button ConfirmButton;

        internal Button CreateToolButton(string content, string tip)
        {
            // The modern theme uses a styled class with centred layout; the other theme sets a
            // small font and padding by hand with left alignment.
            var button = global::Charting.Theme.IsModern() ? new Button { Content = content, Classes = { StringTable.aD() }, HorizontalAlignment = HorizontalAlignment.Center } : new Button
            {
                Content = content,
                Classes = { StringTable.X() },
                FontSize = 10.0,
                Padding = new(2.0, 3.0),
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            ToolTip.SetTip(button, tip);
            ButtonPanel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Re-reads the chart's current tool and marks the matching tool button. The toggle button
        /// is marked when any tool in DrawTools is active.
        /// </summary>
        internal void UpdateToolStates()
        {
            foreach (var (button, tool) in DrawToolButtons)
                button.Classes.Set(StringTable.V(), Chart.GetTools().GetCurrentTool() == tool);
            ToolsToggleButton.Classes.Set(StringTable.V(), DrawTools.Any(entry => entry.Item1 == Chart.GetTools().GetCurrentTool()));
        }

        internal bool MatchesActiveTool((Flow.Terminal.Controls.DrawTool, string) x)
        {
            return x.Item1 == Chart.GetTools().GetCurrentTool();
        }

        /// <summary>
        /// Flips session levels on the chart's tool state and marks LevelsButton from the re-read
        /// value.
        /// </summary>
        internal void OnLevelsToggled(object sender, RoutedEventArgs e)
        {
            Chart.GetTools().SetSessionLevels(!Chart.GetTools().GetSessionLevels());
            LevelsButton.Classes.Set(StringTable.V(), Chart.GetTools().GetSessionLevels());
        }

        /// <summary>
        /// Flips VWAP bands on the tool state; the result is shown on SessionButton.
        /// </summary>
        internal void OnBandsToggled(object sender, RoutedEventArgs e)
        {
            Chart.GetTools().SetVwapBands(!Chart.GetTools().GetVwapBands());
            SessionButton.Classes.Set(StringTable.V(), Chart.GetTools().GetVwapBands());
        }

        internal void OnVwapToggled(object sender, RoutedEventArgs e)
        {
            Chart.GetTools().SetVwap(!Chart.GetTools().GetVwap());
            VwapButton.Classes.Set(StringTable.V(), Chart.GetTools().GetVwap());
            Chart.InvalidateVisual();
        }

        internal void OnRebuildClicked(object sender, RoutedEventArgs e)
        {
            Chart.ResetView();
        }

        /// <summary>
        /// Two clicks within 3 s apply the chart's default tool. A single click only changes the
        /// button text for 3 s, e.g. clicks at 0 s and 2 s apply it, while clicks at 0 s and 4 s
        /// just arm it again.
        /// </summary>
        internal void OnClearClicked(object sender, RoutedEventArgs e)
        {
            string defaultText = global::Charting.Theme.IsModern() ? StringTable.eQ() : StringTable.Gv();
            if (DateTime.UtcNow - LastClickTime < TimeSpan.FromSeconds(3))
            {
                // Second click within 3 s — confirmed, proceed with clear
                Chart.ApplyDefaultTool();
                ConfirmButton.Content = defaultText;
                // Resetting to MinValue makes the next click start a fresh confirmation instead of
                // applying immediately.
                LastClickTime = DateTime.MinValue;
                return;
            }
            // First click — arm confirmation for 3 s
            LastClickTime = DateTime.UtcNow;
            ConfirmButton.Content = global::Charting.Theme.IsModern() ? StringTable.aCS() : StringTable.aCr();
            // The timer restores the label after 3 s; if the clear has already been confirmed it
            // just writes the same default text again.
            DispatcherTimer.RunOnce(
                () => ConfirmButton.Content = defaultText,
                TimeSpan.FromSeconds(3));
        }
    }
}
