/*
 * Builds the journal page and the paper-account workspace for the main window. Button, checkbox
 * and combo box events are wired to small handler objects (the journal panel, one filter handler
 * per button, the input-field holder) that keep their own references back to the window or panel.
 * Page switching shows only the chosen page, and RefreshVisuals then repaints the tracked controls
 * that are visible. Timeframe and preset changes write into the shared settings and state from
 * appState, and RefreshPresetLists may call SetTimeframe so the candle interval matches the chosen
 * preset. Key presses pass a fixed chain of guards before being matched against user hotkeys, and
 * ExecuteCommand dispatches the match and then repaints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Flow.Terminal;
using Flow.Terminal.Controls;

namespace Charting;

// MainWindow3 的交易日志页、模拟账户工具条、页面切换、周期/预设同步与快捷键调度。
public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Returns a grid with the toolbar in row 0 (title, period filter buttons, account selector,
    /// export and open-folder buttons) and the scrollable calendar in row 1. The retro theme
    /// changes margins, font sizes, labels and button grouping but not the set of controls.
    /// </summary>
    private Control BuildChartPage()
    {
        var journal = new JournalPanel();
        journal.Owner = this;
        journal.Chart = new JournalCalendar(appState);
        // The row layout comes from the string table; the toolbar stays in the default row 0 and
        // only the calendar area is moved to row 1 below.
        var dock = new Grid { RowDefinitions = new RowDefinitions(StringTable.JournalPageRows()) };

        var chartToolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = global::Charting.Theme.IsRetro() ? new Thickness(16, 10) : new Thickness(12, 6),
        };
        chartToolbar.Children.Add(new TextBlock
        {
            Text = global::Charting.Theme.IsRetro() ? StringTable.JournalTitleRetro() : StringTable.JournalTitle(),
            FontWeight = FontWeight.Bold,
            FontSize = global::Charting.Theme.IsRetro() ? 15 : 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });

        // The list must exist before the loop, because each pass adds its button to it and the
        // retro branch after the loop groups the whole list.
        journal.FilterButtons = new List<Button>();
        (string Name, string Label)[] filterItems =
        {
            (StringTable.JournalFilterKey1(), StringTable.JournalFilterLabel1()),
            (StringTable.JournalFilterKey2(), StringTable.JournalFilterLabel2()),
            (StringTable.JournalFilterKey3(), StringTable.JournalFilterLabel3()),
            (StringTable.JournalFilterKey4(), StringTable.JournalFilterLabel4()),
        };
        foreach (var (name, label) in filterItems)
        {
            // Each button gets its own handler carrying its filter key, so one shared click method
            // knows which filter was picked.
            var handler = new FilterSelectHandler();
            handler.Panel = journal;
            handler.Name = name;
            var button = new Button
            {
                Content = global::Charting.Theme.IsRetro() ? label : handler.Name,
                Classes = { StringTable.ToolbarButtonClass() },
                Tag = handler.Name,
            };
            // Only the button whose key equals the calendar's current Period starts out
            // highlighted.
            button.Classes.Set(StringTable.ActiveClass(), handler.Name == handler.Panel.Chart.Period);
            button.Click += handler.OnClick;
            handler.Panel.FilterButtons.Add(button);
            // Outside the retro theme, buttons go straight into the toolbar one by one; in the
            // retro theme they are added once, as a single group, after the loop.
            if (!global::Charting.Theme.IsRetro())
            {
                chartToolbar.Children.Add(button);
            }
        }
        if (global::Charting.Theme.IsRetro())
        {
            chartToolbar.Children.Add(CreateButtonGroup(journal.FilterButtons));
        }

        chartToolbar.Children.Add(new TextBlock
        {
            Classes = { StringTable.ToolbarLabelClass() },
            Text = global::Charting.Theme.IsRetro() ? StringTable.JournalAccountLabelRetro() : StringTable.JournalAccountLabel(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 4, 0),
        });

        journal.FilterBox = new ComboBox { MinWidth = 200 };
        // Items are filled before SelectionChanged is subscribed, so any selection made while
        // filling does not reach OnFilterChanged.
        journal.RefreshFilterItems();
        // OnLoaded runs every time the drop-down opens, not just once.
        journal.FilterBox.DropDownOpened += journal.OnLoaded;
        journal.FilterBox.SelectionChanged += journal.OnFilterChanged;
        chartToolbar.Children.Add(journal.FilterBox);

        var exportButton = new Button
        {
            Content = global::Charting.Theme.IsRetro() ? StringTable.JournalExportRetro() : StringTable.JournalExport(),
            Classes = { global::Charting.Theme.IsRetro() ? StringTable.PrimaryClass() : StringTable.ToolbarButtonClass() },
            Margin = new Thickness(16, 0, 0, 0),
        };
        ToolTip.SetTip(exportButton, StringTable.JournalExportTip());
        exportButton.Click += journal.OnExportClick;
        chartToolbar.Children.Add(exportButton);

        var openFolderButton = new Button
        {
            Content = global::Charting.Theme.IsRetro() ? StringTable.JournalOpenFolderRetro() : StringTable.JournalOpenFolder(),
            Classes = { StringTable.ToolbarButtonClass() },
            Margin = new Thickness(8, 0, 0, 0),
        };
        openFolderButton.Click += journal.OnOpenFolderClick;
        chartToolbar.Children.Add(openFolderButton);

        // Outside the retro theme, the toolbar gets a plain border whose only visible edge is the
        // 1-pixel bottom; in the retro theme it is wrapped as a card.
        dock.Children.Add(WrapWithOptionalBorder(chartToolbar, new Thickness(0, 0, 0, 1)));
        var scroller = new ScrollViewer { Content = journal.Chart, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var mainArea = WrapCard(scroller, null);
        Grid.SetRow(mainArea, 1);
        dock.Children.Add(mainArea);
        // Kept in chartView so SelectPage can repaint the calendar whenever the journal page is
        // selected.
        chartView = journal.Chart;
        return dock;
    }

    /// <summary>
    /// Stacks the paper-account toolbar, the account card and the account panel in rows 0, 1 and 2.
    /// Both account views go through TrackVisual so RefreshVisuals repaints them.
    /// </summary>
    private Control BuildWorkspace()
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions(global::Charting.Theme.IsRetro() ? StringTable.WorkspaceRowsRetro() : StringTable.WorkspaceRows()) };
        grid.Children.Add(WrapCard(BuildToolbar(), null));
        var leftPanel = WrapCard(TrackVisual(new AccountCard(appState)), null);
        Grid.SetRow(leftPanel, 1);
        grid.Children.Add(leftPanel);
        var rightPanel = WrapCard(TrackVisual(new AccountPanel(appState)), null);
        Grid.SetRow(rightPanel, 2);
        grid.Children.Add(rightPanel);
        return grid;
    }

    // 模拟账户工具条：输入框 + 启用开关 + 开始/重置/删除。
    private Control BuildToolbar()
    {
        // The holder owns the panel, the four input boxes and the checkbox; its own methods are
        // the click handlers wired below.
        var fields = new InputFieldsHolder();
        fields.Owner = this;
        fields.Panel = new WrapPanel
        {
            Margin = global::Charting.Theme.IsRetro() ? new Thickness(16, 12) : new Thickness(12, 8),
            Orientation = Orientation.Horizontal,
        };
        fields.Panel.Children.Add(new TextBlock
        {
            Text = global::Charting.Theme.IsRetro() ? StringTable.PaperToolbarTitleRetro() : StringTable.PaperToolbarTitle(),
            FontWeight = FontWeight.Bold,
            FontSize = global::Charting.Theme.IsRetro() ? 15 : 12,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Each AddRow call returns the created box, and the box is stored on the holder under its
        // own field. Rows appear in the order of these calls.
        fields.FirstBox = fields.AddRow(StringTable.PaperField1Label(), StringTable.PaperField1Tip(), 120);
        fields.BalanceBox = fields.AddRow(StringTable.PaperBalanceLabel(), StringTable.PaperBalanceTip(), 80);
        fields.FeeBox = fields.AddRow(StringTable.PaperFeeLabel(), StringTable.PaperFeeTip(), 56);
        fields.FourthBox = fields.AddRow(StringTable.PaperField4Label(), StringTable.PaperField4Tip(), 40);
        fields.EnableCheck = new CheckBox
        {
            Content = StringTable.PaperEnableLabel(),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        fields.Panel.Children.Add(fields.EnableCheck);
        // The holder's culture is fixed to the invariant culture, so it does not follow the user's
        // locale.
        fields.Culture = CultureInfo.InvariantCulture;

        var startButton = new Button
        {
            Content = global::Charting.Theme.IsRetro() ? StringTable.PaperStartRetro() : StringTable.PaperStart(),
            Margin = new Thickness(16, 0, 0, 0),
            Classes = { global::Charting.Theme.IsRetro() ? StringTable.PrimaryClass() : StringTable.ToolbarButtonClass() },
        };
        startButton.Click += fields.StartPaperAccount;
        var resetButton = new Button
        {
            Content = global::Charting.Theme.IsRetro() ? StringTable.PaperResetRetro() : StringTable.PaperReset(),
            Margin = new Thickness(6, 0, 0, 0),
        };
        resetButton.Click += fields.ResetPaperAccount;
        var deleteButton = new Button
        {
            Content = global::Charting.Theme.IsRetro() ? StringTable.PaperDeleteRetro() : StringTable.PaperDelete(),
            Margin = new Thickness(6, 0, 0, 0),
            Classes = { StringTable.AccentClass() },
        };
        deleteButton.Click += fields.DeletePaperAccount;
        // The buttons are added after the checkbox, in the order start, reset, delete.
        fields.Panel.Children.Add(startButton);
        fields.Panel.Children.Add(resetButton);
        fields.Panel.Children.Add(deleteButton);
        return fields.Panel;
    }

    private static Border WrapWithBorder(Control child, Thickness thickness)
    {
        return new Border
        {
            BorderBrush = global::Charting.Theme.PanelBorderBrush,
            BorderThickness = thickness,
            Child = child,
        };
    }

    /// <summary>
    /// Outside the retro theme, the child gets a plain border of the given thickness; in the retro
    /// theme the thickness is ignored and the child is wrapped as a card.
    /// </summary>
    private static Control WrapWithOptionalBorder(Control child, Thickness thickness)
    {
        if (!global::Charting.Theme.IsRetro())
        {
            return WrapWithBorder(child, thickness);
        }
        return WrapCard(child, null);
    }

    /// <summary>
    /// Registers the control in navControls and returns it unchanged, so a call can wrap a
    /// constructor inline.
    /// </summary>
    private Control TrackVisual(Control child)
    {
        navControls.Add(child);
        return child;
    }

    /// <summary>
    /// Only effectively visible controls are invalidated, so controls on hidden pages are skipped.
    /// The layout listener, if one is set, is refreshed afterwards.
    /// </summary>
    private void RefreshVisuals()
    {
        foreach (var element in navControls)
        {
            if (element.IsEffectivelyVisible)
            {
                element.InvalidateVisual();
            }
        }
        layoutListener?.RefreshViews();
    }

    /// <summary>
    /// Shows only the page whose key matches and highlights only the matching nav button. A key
    /// that matches no page hides all of them.
    /// </summary>
    private void SelectPage(string key)
    {
        if (Program.Debug)
        {
            // In debug mode every request is redirected to the chart page.
            key = StringTable.PageChart();
        }
        currentPage = key;
        foreach (var (pageKey, page) in controlsByName)
        {
            page.IsVisible = pageKey == key;
        }
        foreach (var (buttonKey, button) in buttonsByKey)
        {
            button.Classes.Set(StringTable.ActiveClass(), buttonKey == key);
        }
        UpdateIconStrokes();
        // The calendar is repainted explicitly when the journal page becomes visible.
        if (key == StringTable.PageJournal())
        {
            chartView?.InvalidateVisual();
        }
        RefreshVisuals();
    }

    /// <summary>
    /// Only the interval of the current chart view changes; the other view keeps its stored
    /// seconds.
    /// </summary>
    private void SetTimeframe(int seconds)
    {
        if (appState.GetSettings().ChartView == StringTable.ChartViewBar())
        {
            appState.GetSettings().BarSeconds = seconds;
            // Seconds become milliseconds with long arithmetic: for example 300 becomes 300000,
            // and large values cannot overflow int.
            appState.GetState().SetBarIntervalMs(seconds * 1000L);
        }
        else
        {
            appState.GetSettings().CandleSeconds = seconds;
            appState.GetState().SetCandleIntervalMs(seconds * 1000L);
        }
        UpdateTimeframeButtons(seconds);
        RefreshVisuals();
    }

    /// <summary>
    /// Drops stale preset selections, refills both preset combo boxes, and then applies the
    /// selected fractal preset's values.
    /// </summary>
    private void RefreshPresetLists()
    {
        var state = appState.GetSettings();
        // The fractal and wave selections are both checked against the ids of FractalPresets.
        var waves = state.FractalPresets.Select(preset => preset.Id).ToList();
        // If a selected id is no longer in the list, for example because the preset was deleted,
        // the selection falls back to none.
        if (!waves.Contains(state.FractalPreset)) { state.FractalPreset = StringTable.PresetNone(); }
        if (!waves.Contains(state.WavePreset)) { state.WavePreset = StringTable.PresetNone(); }

        // isBusy is held while ItemsSource and SelectedItem are assigned, and the finally block
        // clears it even if an assignment throws.
        isBusy = true;
        try
        {
            if (fractalPresetBox != null)
            {
                var items = new List<string> { StringTable.PresetManualLabel() };
                items.AddRange(waves);
                fractalPresetBox.ItemsSource = items;
                // "None" is shown as the manual-label entry at index 0.
                fractalPresetBox.SelectedItem = state.FractalPreset == StringTable.PresetNone() ? StringTable.PresetManualLabel() : state.FractalPreset;
            }
            if (densitySelector != null)
            {
                var items = new List<string> { StringTable.WaveFallbackEmpty() };
                items.AddRange(waves);
                densitySelector.ItemsSource = items;
                // "None" is shown as the fallback entry at index 0.
                densitySelector.SelectedItem = state.WavePreset == StringTable.PresetNone() ? items[0] : state.WavePreset;
            }
        }
        finally
        {
            isBusy = false;
        }

        // Copies the preset's wave and days into settings. The timeframe is changed only in candle
        // view and only when it differs: CandleSeconds 60 with TfSec 300 leads to
        // SetTimeframe(300), which sets a 300000 ms candle interval and highlights the button
        // tagged 300.
        if (state.FractalPreset != StringTable.PresetNone())
        {
            var preset = state.FractalPresets.FirstOrDefault(preset => preset.Id == state.FractalPreset);
            if (preset != null)
            {
                state.FractalWave = preset.Wave;
                state.FractalDays = preset.Days;
                if (state.ChartView == StringTable.ChartViewCandle() && state.CandleSeconds != preset.TfSec)
                {
                    SetTimeframe(preset.TfSec);
                }
            }
        }
        RefreshVisuals();
    }

    private void UpdateTimeframeButtons(int seconds)
    {
        foreach (var button in navButtons)
        {
            // A button is active only when its Tag is a boxed int equal to seconds; a button with
            // any other kind of Tag is never active.
            button.Classes.Set(StringTable.ActiveClass(), button.Tag is int value && value == seconds);
        }
    }

    private void SetPeriod(int value)
    {
        // Quantity is kept between 1 and 100: pressing up at 100 asks for 101 and stores 100, and
        // pressing down at 1 asks for 0 and stores 1. The text box then shows the stored value
        // read back.
        appState.SetQuantityLots(Math.Clamp(value, 1, 100));
        periodTextBox.Text = appState.GetQuantityLots().ToString();
    }

    /// <summary>
    /// The guards run in order: debug mode ignores every key; Ctrl+K works everywhere, even inside
    /// text input; focus in a text or combo box and an active dashboard block everything after
    /// that; Escape cancels drawing; delete keys remove a selection. Only after all of these are
    /// hotkeys checked, and the first match wins.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (Program.Debug)
        {
            return;
        }
        if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            ShowWatchlist();
            return;
        }
        if (e.Source is TextBox || e.Source is ComboBox)
        {
            return;
        }
        if (e.Source is MacroDashboard dashboard && dashboard.IsActive)
        {
            return;
        }
        if (e.Key == Key.Escape && drawingChart != null)
        {
            drawingChart.CancelDrawing();
            e.Handled = true;
            return;
        }
        var isDeleteKey = e.Key == Key.Back || e.Key == Key.Delete;
        // RemoveSelectedVp runs only when DeleteSelectedDrawing returns false. If neither removes
        // anything, the key falls through to hotkey matching.
        if (isDeleteKey && drawingChart != null && (drawingChart.DeleteSelectedDrawing() || drawingChart.RemoveSelectedVp()))
        {
            e.Handled = true;
            return;
        }
        // If two commands share a gesture, the order of Hotkeys decides which one runs.
        foreach (var (command, gestureText) in appState.GetSettings().Hotkeys)
        {
            if (string.IsNullOrWhiteSpace(gestureText))
            {
                continue;
            }
            KeyGesture gesture;
            // A gesture string that fails to parse is skipped, so one bad entry does not stop the
            // others from matching.
            try
            {
                gesture = KeyGesture.Parse(gestureText);
            }
            catch
            {
                continue;
            }
            if (gesture.Matches(e))
            {
                e.Handled = true;
                ExecuteCommand(command);
                return;
            }
        }
    }

    // 快捷键命令：下单/撤单/平仓、数量、视图切换与画线工具。
    private void ExecuteCommand(string command)
    {
        // Compares the command against each known name in turn. An unknown command runs no action
        // but still gets the repaint at the end.
        if (command == StringTable.HotkeyCancelEntries())
        {
            appState.CancelEntries();
        }
        else if (command == StringTable.HotkeyCancelSymbolOrders())
        {
            appState.CancelSymbolOrders();
        }
        else if (command == StringTable.HotkeyFlatten())
        {
            appState.FlattenPosition();
        }
        else if (command == StringTable.HotkeyBuy())
        {
            // Sign gives direction: 1 buys and -1 sells; the order waits for the confirmation.
            SubmitConfirmedAsync(1);
        }
        else if (command == StringTable.HotkeySell())
        {
            // -1 selects the sell direction.
            SubmitConfirmedAsync(-1);
        }
        else if (command == StringTable.HotkeyResetView())
        {
            // Resets the view on all three components together.
            chartPanel.ResetView();
            drawingChart.ResetView();
            pageState.ResetView();
        }
        else if (command == StringTable.HotkeyToggleCvd())
        {
            appState.GetSettings().ShowCvd = !appState.GetSettings().ShowCvd;
            RefreshChartToggles();
        }
        else if (command == StringTable.HotkeyToggleBracket())
        {
            appState.GetSettings().BracketEnabled = !appState.GetSettings().BracketEnabled;
            // Posts a status message made of the prefix and the new on/off state.
            appState.GetState().PostStatus(StringTable.BracketStatusKey(), StringTable.BracketStatusPrefix() + (appState.GetSettings().BracketEnabled ? StringTable.StatusOn() : StringTable.StatusOff()));
        }
        else if (command == StringTable.HotkeyQtyUp())
        {
            SetPeriod(appState.GetQuantityLots() + 1);
        }
        else if (command == StringTable.HotkeyQtyDown())
        {
            SetPeriod(appState.GetQuantityLots() - 1);
        }
        else if (command == StringTable.HotkeyViewCandle())
        {
            ApplyChartView(StringTable.ChartViewCandle());
        }
        else if (command == StringTable.HotkeyViewBar())
        {
            ApplyChartView(StringTable.ChartViewBar());
        }
        else if (command == StringTable.HotkeyDeleteDrawing())
        {
            // Unlike the Delete key, this command clears all drawings when there is no selected
            // drawing and no selected volume profile to remove.
            if (!drawingChart.DeleteSelectedDrawing() && !drawingChart.RemoveSelectedVp())
            {
                drawingChart.ClearDrawings();
            }
        }
        else if (command == StringTable.HotkeyDrawTrend())
        {
            drawingChart.SetDrawTool(DrawTool.Trend);
        }
        else if (command == StringTable.HotkeyDrawHLine())
        {
            drawingChart.SetDrawTool(DrawTool.HLine);
        }
        else if (command == StringTable.HotkeyDrawRect())
        {
            drawingChart.SetDrawTool(DrawTool.Rect);
        }
        else if (command == StringTable.HotkeyDrawFib())
        {
            drawingChart.SetDrawTool(DrawTool.Fib);
        }
        else if (command == StringTable.HotkeyDrawLong())
        {
            drawingChart.SetDrawTool(DrawTool.Long);
        }
        else if (command == StringTable.HotkeyDrawShort())
        {
            drawingChart.SetDrawTool(DrawTool.Short);
        }
        else if (command == StringTable.HotkeyDrawMeasure())
        {
            drawingChart.SetDrawTool(DrawTool.Measure);
        }
        else if (command == StringTable.HotkeyDrawText())
        {
            drawingChart.SetDrawTool(DrawTool.Text);
        }
        else if (command == StringTable.HotkeyToggleSnap())
        {
            drawingChart.SetSnapEnabled(!drawingChart.IsSnapEnabled());
        }
        // Runs after every command, including unrecognized ones.
        RefreshVisuals();
    }

    // 提示卡片：记录日志、可选提示音，最多保留 5 张，8 秒后移除。
    private void ShowAlert(string title, string message, IBrush brush)
    {
        // The remover is created before the debug check; in debug mode nothing is logged, played
        // or shown.
        var remover = new RemoveBorderHandler();
        remover.Owner = this;
        if (Program.Debug)
        {
            return;
        }
        // The message is logged before the sound plays and before the card is built.
        appState.GetAlertLog().Append(StringTable.AlertLogPrefix() + message);
        if (appState.GetSettings().AlertSound)
        {
            SoundPlayer.Play(appState.GetSettings().AlertSoundName, appState.GetSettings().AlertVolume, appState.GetSettings().AlertSoundFile);
        }
        remover.HostBorder = CreateAlertCard(title, message, brush);
        // The newest card goes to the top at index 0, and trimming from the end drops the oldest
        // cards: a sixth card removes the one at the bottom.
        alertStack.Children.Insert(0, remover.HostBorder);
        while (alertStack.Children.Count > 5)
        {
            alertStack.Children.RemoveAt(alertStack.Children.Count - 1);
        }
        // A one-shot timer hands this card's border to the remover after 8 seconds.
        DispatcherTimer.RunOnce(remover.RemoveHostBorder, TimeSpan.FromSeconds(8));
    }
}
