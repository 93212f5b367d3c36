/*
 * Builds the window's controls and switches which of them are shown. BuildLayout creates one
 * SettingsPanel2, wires every button and combo box to its handlers, and fills the view fields and
 * the control lists that the Apply methods read. Each Apply method normalizes a mode string and
 * stores it in appState settings. It then sets the visibility of views and listed controls, marks
 * the button whose Tag equals the mode, and usually calls RefreshVisuals. BuildLayout must run
 * before those methods, and it ends by applying the stored underlying, options view and
 * balance-curve mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using App.Resources;
using App.Views;
using Charting2;
using Flow.Core;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Returns a DockPanel with the header docked to the top; the content card is the last child,
    /// so it fills the remaining space.
    /// </summary>
    private Control BuildLayout()
    {
        // Every handler and combo box created below reports to this one panel, so all settings
        // changes from the header go through the same object.
        var settings = new SettingsPanel2();
        settings.Owner = this;
        var root = new DockPanel();
        var strip = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        strip.Classes.Add(StringTable.Z());

        // Each options-view button gets a handler whose Name is the mode, and the button's Tag is
        // the same string; ApplyOptionsView later compares Tags with the current mode to mark the
        // active button in pendingButtons.
        foreach (var (label, mode) in new[]
        {
            (StringTable.GX(), StringTable.aM()),
            (StringTable.dQ(), StringTable.am()),
            (StringTable.Ff(), StringTable.c()),
        })
        {
            var handler = new ProfileActionHandler();
            handler.Panel = settings;
            handler.Name = mode;
            var button = new Button { Content = label };
            button.Classes.Add(StringTable.X());
            button.Tag = handler.Name;
            button.Click += handler.OnClick;
            pendingButtons.Add(button);
        }
        strip.Children.Add(CreateButtonGroup(pendingButtons));
        // The balance-curve buttons follow the same pattern as the options-view buttons, and
        // ApplyBalanceCurves marks them through activeButtons.
        foreach (var (label, mode) in new[]
        {
            (StringTable.Gx(), StringTable.Be()),
            (StringTable.GY(), StringTable.BG()),
        })
        {
            var handler = new StringActionHandler();
            handler.Panel = settings;
            handler.Name = mode;
            var button = new Button { Content = label };
            button.Classes.Add(StringTable.X());
            button.Tag = handler.Name;
            button.Click += handler.OnClick;
            activeButtons.Add(button);
        }
        var curveButtons = CreateButtonGroup(activeButtons);
        // Listing the group in curveControls lets ApplyOptionsView show it only in the mode that
        // shows the curve panel.
        curveControls.Add(curveButtons);
        strip.Children.Add(curveButtons);

        // This section collects the toggle group, the form grid of combo rows and the preset
        // group, and it becomes the menu content built further down.
        var choices = CreateSection(420.0);
        settings.ButtonPanel = AddWrapRow(AddGroup(choices, StringTable.Gy(), null));
        settings.CreateToggleButton(StringTable.GZ(), settings.GetWaveSpaghetti, settings.SetWaveSpaghetti);
        settings.CreateToggleButton(StringTable.Gz(), settings.GetWaveColor, settings.SetWaveColor);
        settings.CreateToggleButton(StringTable.ag(), settings.GetWaveBackground, settings.SetWaveBackground);
        settings.CreateToggleButton(StringTable.gA(), settings.GetWaveStats, settings.SetWaveStats);
        // CreateToggleButton returns the button it made, which is how this one toggle receives a
        // tooltip.
        ToolTip.SetTip(settings.CreateToggleButton(StringTable.ga(), settings.GetWaveStatic, settings.SetWaveStatic), StringTable.gB());
        settings.FormGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.gb()),
            RowDefinitions = new RowDefinitions(StringTable.gC()),
        };
        AddGroup(choices, StringTable.gc(), null).Children.Add(settings.FormGrid);
        // RowIndex is set to 0 before the first AddSettingRow call below.
        settings.RowIndex = 0;
        settings.WaveShapeOptions = [StringTable.Bc(), StringTable.gD(), StringTable.gd()];
        settings.WaveShapeBox = new ComboBox
        {
            ItemsSource = new[] { StringTable.gE(), StringTable.ge(), StringTable.gF() },
            SelectedIndex = Math.Max(0, Array.IndexOf(settings.WaveShapeOptions, appState.GetSettings().WaveShape)),
        };
        ToolTip.SetTip(settings.WaveShapeBox, StringTable.gf());
        settings.WaveShapeBox.SelectionChanged += settings.OnWaveShapeChanged;
        settings.AddSettingRow(StringTable.gG(), settings.WaveShapeBox);

        var forwardLabels = new[] { StringTable.gg(), StringTable.gH(), StringTable.gh(), StringTable.gI(), StringTable.gi(), StringTable.gJ() };
        // The labels and values are parallel arrays, so box index i stands for
        // WaveForwardValues[i]. A stored 5 selects index 3. A stored 4 is not listed, so the index
        // falls back to 0, which is the label paired with the value 1.
        settings.WaveForwardValues = [1, 2, 3, 5, 10, 0];
        settings.WaveForwardBox = new ComboBox
        {
            ItemsSource = forwardLabels,
            SelectedIndex = Math.Max(0, Array.IndexOf(settings.WaveForwardValues, appState.GetSettings().WaveForward)),
        };
        ToolTip.SetTip(settings.WaveForwardBox, StringTable.gj());
        settings.WaveForwardBox.SelectionChanged += settings.OnWaveForwardChanged;
        settings.AddSettingRow(StringTable.gK(), settings.WaveForwardBox);

        var matchLabels = new[] { StringTable.gk(), StringTable.gL(), StringTable.gl() };
        settings.WaveMatchOptions = [StringTable.BD(), StringTable.gM(), StringTable.gm()];
        settings.WaveMatchBox = new ComboBox
        {
            ItemsSource = matchLabels,
            SelectedIndex = Math.Max(0, Array.IndexOf(settings.WaveMatchOptions, appState.GetSettings().WaveMatch)),
        };
        ToolTip.SetTip(settings.WaveMatchBox, StringTable.gN());
        settings.WaveMatchBox.SelectionChanged += settings.OnWaveMatchChanged;
        settings.AddSettingRow(StringTable.gn(), settings.WaveMatchBox);

        var sessionLabels = new[] { StringTable.FR(), StringTable.gO() };
        settings.WaveSessionOptions = [StringTable.Bd(), StringTable.go()];
        settings.WaveSessionBox = new ComboBox
        {
            ItemsSource = sessionLabels,
            SelectedIndex = Math.Max(0, Array.IndexOf(settings.WaveSessionOptions, appState.GetSettings().WaveSession)),
        };
        ToolTip.SetTip(settings.WaveSessionBox, StringTable.gP());
        settings.WaveSessionBox.SelectionChanged += settings.OnWaveSessionChanged;
        settings.AddSettingRow(StringTable.gp(), settings.WaveSessionBox);

        // Each label is produced from its value by FormatDeskTitle, which keeps labels and values
        // in the same order; a stored 500 selects index 2.
        settings.MonsterDayValues = [200, 300, 500, 1000];
        settings.MonsterDaysBox = new ComboBox
        {
            ItemsSource = settings.MonsterDayValues.Select(DelegateCache.Instance.FormatDeskTitle).ToArray(),
            SelectedIndex = Math.Max(0, Array.IndexOf(settings.MonsterDayValues, appState.GetSettings().MonsterDays)),
        };
        ToolTip.SetTip(settings.MonsterDaysBox, StringTable.gQ());
        settings.MonsterDaysBox.SelectionChanged += settings.OnMonsterDaysChanged;
        settings.AddSettingRow(StringTable.gq(), settings.MonsterDaysBox);

        settings.WallReachValues = [0.0, 0.33, 0.4];
        settings.WallModeBox = new ComboBox
        {
            ItemsSource = new[] { StringTable.gR(), StringTable.gr(), StringTable.gS(), StringTable.gs() },
            SelectedIndex = appState.GetSettings().WallMode == StringTable.BE() ? 0 : 1 + Math.Max(0, Array.IndexOf(settings.WallReachValues, appState.GetSettings().WallReach)),
        };
        ToolTip.SetTip(settings.WallModeBox, StringTable.gT());
        settings.WallModeBox.SelectionChanged += settings.OnWallModeChanged;
        settings.AddSettingRow(StringTable.gt(), settings.WallModeBox);

        List<string> presetOptions = [StringTable.gU()];
        // The list starts with one fixed entry, followed by the display name of each fractal
        // preset. The stored WavePreset is compared against these names, and the fixed first entry
        // is selected when the name is not found.
        presetOptions.AddRange(appState.GetSettings().FractalPresets.Select(DelegateCache.Instance.GetPresetDisplayName));
        settings.PresetBox = new ComboBox
        {
            ItemsSource = presetOptions,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = presetOptions.Contains(appState.GetSettings().WavePreset) ? appState.GetSettings().WavePreset : presetOptions[0],
        };
        ToolTip.SetTip(settings.PresetBox, StringTable.gu());
        settings.PresetBox.SelectionChanged += settings.OnPresetChanged;
        // densitySelector refers to the same ComboBox as settings.PresetBox; no separate control
        // is created for it.
        densitySelector = settings.PresetBox;
        AddGroup(choices, StringTable.gV(), StringTable.gv()).Children.Add(settings.PresetBox);

        var view = CreateMenuSection(StringTable.gW(), choices, StringTable.gw(), null);
        // ApplyOptionsView shows the controls in optionsControls only in the aM mode, so the menu
        // appears only there.
        optionsControls.Add(view);
        strip.Children.Add(view);
        strip.Children.Add(CreateSeparator());

        // One button is created per underlying in the settings, with the name serving as content,
        // handler Name and Tag. ApplyUnderlying marks the button through contextButtons. An empty
        // list yields an empty group.
        foreach (var underlying in appState.GetSettings().OptionsUnderlyings)
        {
            var handler = new StringCommandHandler();
            handler.Panel = settings;
            handler.Name = underlying;
            var button = new Button { Content = handler.Name };
            button.Classes.Add(StringTable.X());
            button.Tag = handler.Name;
            button.Click += handler.OnClick;
            contextButtons.Add(button);
        }
        var underlyingButtons = CreateButtonGroup(contextButtons);
        // Controls in dockedControls are hidden by ApplyOptionsView in the c mode.
        dockedControls.Add(underlyingButtons);
        strip.Children.Add(underlyingButtons);

        languageSelector = new ComboBox
        {
            MinWidth = 130,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(languageSelector, StringTable.gX());
        // The selector is filled with the underlying's expiries by RefreshExpiries, on every change
        // of underlying and every load of the market data. Its selection is routed to the account
        // handler on the shared settings panel.
        languageSelector.SelectionChanged += settings.OnAccountSelectionChanged;
        // Dispatcher.UIThread.Post queues RefreshExpiries onto the UI thread, so the selector and
        // hint are only touched there whichever thread raises Loaded.
        MarketDataClient.Loaded += () => Dispatcher.UIThread.Post(RefreshExpiries);
        dockedControls.Add(languageSelector);
        strip.Children.Add(languageSelector);

        // The hint label is capped at 360 pixels wide and trimmed with an ellipsis, so long feed
        // errors cannot push the refresh and reset buttons aside.
        var utilityActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 6, 8, 6), VerticalAlignment = VerticalAlignment.Top };
        hintLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis };
        hintLabel.Classes.Add(StringTable.R());
        utilityActions.Children.Add(hintLabel);
        var refreshButton = new Button { Content = StringTable.gx() };
        refreshButton.Classes.Add(StringTable.x());
        refreshButton.Click += settings.OnRefreshAccountClick;
        utilityActions.Children.Add(refreshButton);
        var resetButton = new Button { Content = StringTable.fK() };
        resetButton.Classes.Add(StringTable.x());
        resetButton.Click += settings.OnResetAllClick;
        utilityActions.Children.Add(resetButton);
        dockedControls.Add(utilityActions);

        var chrome = new DockPanel();
        // In the chrome DockPanel the utility actions are added first and docked right, and the
        // strip is added last, so it fills the width that remains.
        DockPanel.SetDock(utilityActions, Dock.Right);
        chrome.Children.Add(utilityActions);
        chrome.Children.Add(strip);
        // The theme check picks between two header wrappers: a card for the default style, or a
        // one-pixel bottom border otherwise.
        Control header = Charting.Theme.IsDefaultStyle ? WrapCard(chrome, null) : WrapWithBorder(chrome, new Thickness(0, 0, 0, 1));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // A plain Panel places all views in the same cell, so which of them is seen depends only
        // on the IsVisible flags set by ApplyOptionsView.
        var content = new Panel();
        itemView = (PriceChart2)TrackVisual(new PriceChart2(appState));
        curvePanel = (ChartView)TrackVisual(new ChartView(appState));
        var summary = new SummaryView(appState);
        // The summary view receives the four stored toggle settings before it is tracked and
        // added.
        summary.SetSpaghetti(appState.GetSettings().WaveSpaghetti);
        summary.SetPalette(appState.GetSettings().WaveColor);
        summary.SetWaveBackground(appState.GetSettings().WaveBackground);
        summary.SetPanelStats(appState.GetSettings().WaveStats);
        summaryView = (SummaryView)TrackVisual(summary);
        content.Children.Add(summaryView);
        content.Children.Add(curvePanel);
        content.Children.Add(itemView);
        detailView = (MarketChart)TrackVisual(new MarketChart(appState));
        content.Children.Add(detailView);
        clipboardHelper = new ClusterSettingsPanel(appState);
        navControls.Add(clipboardHelper.Chart);
        content.Children.Add(clipboardHelper);
        root.Children.Add(WrapCard(content, null));

        // The options feed reloads on the settings' period from the start; the settings page gives
        // it again on apply.
        appState.GetPnl().SetRefreshSeconds(appState.GetSettings().OptionsRefreshSeconds);
        // ApplyUnderlying runs only after the views, the lists and the selector exist, because it
        // writes to all of them and calls RefreshExpiries.
        ApplyUnderlying(appState.GetSettings().LastUnderlying);
        ApplyOptionsView(appState.GetSettings().OptionsView);
        ApplyBalanceCurves(appState.GetSettings().BalanceCurves);
        return root;
    }

    /// <summary>
    /// Any mode other than BG falls back to Be. BG selects CurveMode.Walk and every other mode
    /// selects CurveMode.Layer, and the normalized value is written back to the settings.
    /// </summary>
    private void ApplyBalanceCurves(string mode)
    {
        mode = mode == StringTable.BG() ? StringTable.BG() : StringTable.Be();
        appState.GetSettings().BalanceCurves = mode;
        curvePanel.SetCurveMode(mode == StringTable.BG() ? CurveMode.Walk : CurveMode.Layer);
        foreach (var button in activeButtons)
            button.Classes.Set(StringTable.V(), button.Tag is string text && text == mode);
        RefreshVisuals();
    }

    private void ApplyOptionsView(string mode)
    {
        // Only am and c are kept as they are; any other value, including null, becomes aM. Each of
        // these three modes shows exactly one of the summary, curve and cluster panels.
        mode = mode == StringTable.am() || mode == StringTable.c() ? mode : StringTable.aM();
        appState.GetSettings().OptionsView = mode;
        summaryView.IsVisible = mode == StringTable.aM();
        curvePanel.IsVisible = mode == StringTable.am();
        clipboardHelper.IsVisible = mode == StringTable.c();
        foreach (var item in dockedControls) item.IsVisible = mode != StringTable.c();
        itemView.IsVisible = mode == StringTable.dr();
        detailView.IsVisible = mode == StringTable.dT() || mode == StringTable.du() || mode == StringTable.dW() || mode == StringTable.dx() || mode == StringTable.dZ();
        detailView.Timeframe = mode;
        foreach (var item in optionsControls) item.IsVisible = mode == StringTable.aM();
        foreach (var item in curveControls) item.IsVisible = mode == StringTable.am();
        foreach (var button in pendingButtons)
            button.Classes.Set(StringTable.V(), button.Tag is string text && text == mode);
        RefreshVisuals();
    }

    /// <summary>
    /// The workspace panel receives ApplyUnderlying as its callback, and storing it in
    /// layoutListener lets ApplyUnderlying sync its selection back.
    /// </summary>
    private Control CreateSummaryPanel()
    {
        layoutListener = new WorkspacePanel(appState, ApplyUnderlying);
        return layoutListener;
    }

    /// <summary>
    /// The underlying is pushed into each view and the options feed, stored as LastUnderlying, and
    /// marked on its button. After that the expiries are refilled, selectedKey is cleared and the
    /// views are reset.
    /// </summary>
    private void ApplyUnderlying(string underlying)
    {
        itemView.Caption = underlying;
        curvePanel.SetUnderlying(underlying);
        summaryView.SetUnderlying(underlying);
        // detailView is checked for null before use, while the other views are used directly.
        if (detailView != null)
        {
            detailView.Symbol = underlying;
            detailView.Reset();
        }
        appState.GetSettings().LastUnderlying = underlying;
        foreach (var button in contextButtons)
            button.Classes.Set(StringTable.V(), button.Tag is string text && text == underlying);
        appState.GetPnl().SetSymbol(underlying);
        RefreshExpiries();
        selectedKey = StringTable.E();
        itemView.ResetView();
        curvePanel.ResetView();
        summaryView.Refresh();
        // layoutListener stays null until CreateSummaryPanel has run, and the null-conditional
        // call skips the sync until then.
        layoutListener?.SyncUnderlyingSelection();
    }

    /// <summary>
    /// Fills the expiry selector and the hint from what the options feed answers for the page's
    /// underlying: its expiry windows, and the error or the chain's time. isCollapsed keeps the
    /// selection handler from acting on the changes made here; an open list is left alone.
    /// </summary>
    private void RefreshExpiries()
    {
        // The feed is queried before the open-list check, but its answer is only used when the
        // list is closed.
        var (selected, windows, error, loadedAt) = appState.GetPnl().a(itemView.GetUnderlying());
        // While the list is open, its items and the hint keep their old values until the next load
        // or change of underlying.
        if (languageSelector.IsDropDownOpen) return;
        isCollapsed = true;
        languageSelector.ItemsSource = windows;
        languageSelector.SelectedItem = selected?.Expiry;
        isCollapsed = false;
        // A feed error takes precedence over the load time. When there is no error and no load
        // time (default), the hint shows StringTable.E(); otherwise it shows the load time in
        // local time, formatted with StringTable.JT().
        hintLabel.Text = error ?? (loadedAt == default ? StringTable.E() : loadedAt.ToLocalTime().ToString(StringTable.JT()));
    }

    /// <summary>
    /// Any view other than eT becomes ar. ar shows the grid, button and combo; eT shows the panel
    /// and toggle. The timeframe buttons receive CandleSeconds for ar and BarSeconds for eT.
    /// </summary>
    private void ApplyChartView(string view)
    {
        view = view == StringTable.eT() ? StringTable.eT() : StringTable.ar();
        appState.GetSettings().ChartView = view;
        mainGrid.IsVisible = view == StringTable.ar();
        chartButton.IsVisible = view == StringTable.ar();
        chartCombo.IsVisible = view == StringTable.ar();
        ApplyCvdVisibility();
        chartPanel.IsVisible = view == StringTable.eT();
        chartToggle.IsVisible = view == StringTable.eT();
        foreach (var button in chartButtons)
            button.Classes.Set(StringTable.V(), button.Tag is string text && text == view);
        UpdateTimeframeButtons(view == StringTable.ar() ? appState.GetSettings().CandleSeconds : appState.GetSettings().BarSeconds);
        RefreshVisuals();
    }
}
