/*
 * Manages the main window's desk bar and the windows it opens. Each desk in the settings records a
 * page, symbol, underlying, options view, timeframe and tab; SelectDesk restores these and
 * SaveActiveDesk writes the current ones back. BuildToolbar2 builds the bar once, and
 * RebuildDeskButtons redraws its buttons whenever the desk list or the active index changes.
 * OpenNextChart moves notifications for the current account from the shared state into a local
 * queue and shows a journal form for one at a time, with its risk from ComputeRiskAmount. OpenView
 * hosts a view in its own tracked window, and the instrument, notification and order tables are
 * read under the shared SyncRoot lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Controls;
using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Charting2;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    private void OpenNextChart()
    {
        var closeHandler = new OrderClickHandler();
        closeHandler.Owner = this;
        // Drains the shared notification queue under its lock. Notifications for other accounts
        // are dequeued and not kept, so they never reach the local queue. The session counter is
        // incremented once for each notification that is kept.
        lock (appState.GetState().SyncRoot)
            while (appState.GetState().GetNotifications().Count > 0)
            {
                var c = appState.GetState().GetNotifications().Dequeue();
                if (c.GetAccountId() == appState.GetAccountId())
                {
                    notificationQueue.Enqueue(c);
                    appState.sessionCounter++;
                }
            }

        // Only one journal form is shown at a time. Later notifications stay in notificationQueue
        // until a call finds no active form, a non-empty queue and a visible window.
        if (activeChart != null || notificationQueue.Count == 0 || !IsVisible) return;
        var next = notificationQueue.Dequeue();
        // Both values stay 0 when the symbol has no instrument entry in the shared state.
        var close = 0.0;
        var tickVal = 0.0;
        lock (appState.GetState().SyncRoot)
        {
            if (appState.GetState().GetInstruments().TryGetValue(next.GetSymbol(), out var state))
            {
                (close, tickVal) = JournalStore.ComputeExcursion(next, state.GetRecentTicks());
            }
        }

        var flatText = JournalForm.BuildSummary(this, appState.GetJournal().GetFolderPath(), next);
        closeHandler.Order = new JournalForm(next, close, tickVal, flatText, appState.GetSettings().JournalSetups, ComputeRiskAmount(next));
        // While activeChart is set, later calls return at the guard above, which keeps forms from
        // stacking.
        activeChart = closeHandler.Order;
        closeHandler.Order.Closed += closeHandler.OnOrderClosed;
        closeHandler.Order.Show(this);
    }

    private double ComputeRiskAmount(Notification candle)
    {
        var matcher = new TriggerOrderMatcher();
        matcher.Position = candle;
        lock (appState.GetState().SyncRoot)
        {
            // Returns 0 when the instrument is unknown or its tick size is not positive. The
            // negated comparison also rejects NaN, which keeps the division below safe from a zero
            // or invalid divisor.
            if (!appState.GetState().GetInstruments().TryGetValue(matcher.Position.GetSymbol(), out var state) || !(state.GetConfig().TickSize > 0)) return 0;
            // Converts the value of one tick into the value of one whole price unit. For example,
            // a tick value of 12.5 with a tick size of 0.25 gives 50 per point.
            var tickValue = state.GetConfig().TickValue / state.GetConfig().TickSize;
            // When several trigger orders match the position, the earliest by timestamp is used as
            // the stop.
            var stop = appState.GetState().GetOrderUpdates().Values
                .Where(matcher.IsTriggerOrderFor)
                .OrderBy(DelegateCache.Instance.GetTimestamp).FirstOrDefault();
            // The risk is the stop distance in price times the value per point times the quantity.
            // For example, an entry at 4500 with a stop at 4490, 50 per point and 2 lots gives 10
            // * 50 * 2 = 1000.
            if (stop != null) return Math.Abs(matcher.Position.GetEntryPrice() - stop.TriggerPrice) * tickValue * matcher.Position.GetQuantity();
            // Without a working stop order, the configured bracket stop is used in ticks. For
            // example, 8 ticks * 12.5 * 2 lots gives 200. If neither source applies, the risk is
            // 0.
            if (appState.GetSettings().BracketEnabled && appState.GetSettings().BracketStopTicks > 0)
                return appState.GetSettings().BracketStopTicks * state.GetConfig().TickValue * matcher.Position.GetQuantity();
            return 0;
        }
    }

    private void UpdateRiskLabel()
    {
        var prefs = appState.GetSettings();
        var bracket = prefs.BracketStopTicks;
        // The result is nullable. A null result, or no current instrument, falls through to the
        // plain stop message at the end.
        var bsz = appState.ComputeMaxLots(prefs.RiskUsd, bracket);
        var state = appState.CurrentInstrument;
        if (bsz != null)
        {
            var size = bsz.Value;
            if (state != null)
            {
                // A non-zero size shows the lots and the money at risk. For example, 3 lots with
                // an 8-tick stop at 12.5 per tick shows 300. A size of 0 means no whole lot fits
                // the risk budget and is shown in coral.
                riskUnitText.Text = size != 0
                    ? $"{StringTable.RiskPrefix()}{size}{StringTable.RiskLots()}{(size * bracket * state.GetConfig().TickValue).ToString(StringTable.MoneyFormat())}{StringTable.RiskWithStop()}{bracket}{StringTable.RiskTicksSuffix()}"
                    : $"{StringTable.RiskNoFitPrefix()}{bracket}{StringTable.RiskNoFitTicks()}{prefs.RiskUsd.ToString(StringTable.MoneyFormat())}";
                riskUnitText.Foreground = size == 0 ? global::Charting.Theme.Coral : global::Charting.Theme.Text;
                // With risk sizing on, the computed lot count is pushed through SetPeriod only
                // when it is positive and differs from the current quantity.
                if (prefs.RiskSizing && size > 0 && size != appState.GetQuantityLots())
                    SetPeriod(size);
                return;
            }
        }

        // Shows the no-stop message when the bracket stop is zero or negative, and clears the
        // label otherwise.
        riskUnitText.Text = bracket <= 0 ? StringTable.RiskNoStop() : StringTable.Empty();
    }

    private Control BuildToolbar2()
    {
        var prefs = appState.GetSettings();
        // Guarantees at least one desk, so the Clamp upper bound below, Count - 1, is never
        // negative.
        if (prefs.Desks.Count == 0)
        {
            var desk = new DeskConfig();
            desk.Name(StringTable.DefaultDeskName());
            desk.View(StringTable.ViewChart());
            desk.Symbol(prefs.LastSymbol);
            prefs.Desks.Add(desk);
        }
        prefs.ActiveDesk = Math.Clamp(prefs.ActiveDesk, 0, prefs.Desks.Count - 1);

        // The Mac layout uses a taller, transparent bar. Other platforms get a compact bar on the
        // theme background.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(global::Charting.Theme.IsMac() ? StringTable.DeskBarColumns() : StringTable.CompactColumns()), Height = global::Charting.Theme.IsMac() ? 30 : 26 };
        grid.Background = global::Charting.Theme.IsMac() ? Brushes.Transparent : global::Charting.Theme.Bg;
        // deskPanel is a field that RebuildDeskButtons fills, so it must be assigned before that
        // call.
        deskPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Stretch };
        grid.Children.Add(deskPanel);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var flat = new Button { Content = StringTable.FlattenLabel(), Classes = { StringTable.TagClass() }, FontSize = 10, Padding = new Thickness(8, 1) };
        ToolTip.SetTip(flat, StringTable.FlattenHint());
        flat.Click += OnFlat;
        right.Children.Add(flat);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        RebuildDeskButtons();

        // On Mac the grid is returned bare with a shorter flatten label. Elsewhere it is wrapped
        // in a border that draws a one-pixel bottom line.
        if (global::Charting.Theme.IsMac())
        {
            right.Margin = new Thickness(6, 0, 0, 0);
            flat.Content = StringTable.FlattenShortLabel();
            return grid;
        }

        var win = new Border { BorderBrush = global::Charting.Theme.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        win.Child = grid;
        return win;
    }

    private void RebuildDeskButtons()
    {
        // One add handler is shared by every desk item, and all of them read the desk list through
        // its Settings.
        var addHandler = new AddDeskHandler();
        addHandler.Owner = this;
        addHandler.Settings = appState.GetSettings();
        // The panel is rebuilt from scratch each time, so the buttons always match the current
        // desk list and active index.
        deskPanel.Children.Clear();
        for (var i = 0; i < addHandler.Settings.Desks.Count; i++)
        {
            // Each button gets its own handler object that holds its desk index. This lets the
            // click and menu handlers know which desk they act on.
            var item = new DeskItemHandlers();
            item.AddHandler = addHandler;
            item.DeskIndex = i;
            item.Desk = item.AddHandler.Settings.Desks[i];
            var button = new Button
            {
                Content = item.Desk.Name(),
                Classes = { StringTable.TagClass() },
                FontSize = 10.5,
                Padding = new Thickness(12, 1),
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Classes.Set(StringTable.ActiveClass(), item.DeskIndex == item.AddHandler.Settings.ActiveDesk);
            // The tooltip shows the desk's view, followed by its symbol in upper case when one is
            // set.
            ToolTip.SetTip(button, item.Desk.View()
                                   + (item.Desk.Symbol().Length > 0 ? StringTable.ToolTipSeparator() + item.Desk.Symbol().ToUpperInvariant() : StringTable.Empty())
                                   + StringTable.DeskToolTipHint());
            button.Click += item.OnSwitchDesk;
            var menu = new ContextMenu();
            var rename = new MenuItem { Header = StringTable.RenameDesk() };
            rename.Click += item.OnRenameDeskClicked;
            var duplicate = new MenuItem { Header = StringTable.DuplicateDesk() };
            duplicate.Click += item.OnDuplicateDeskClicked;
            // Remove is disabled when only one desk exists, so the menu cannot delete the last
            // desk.
            var remove = new MenuItem { Header = StringTable.RemoveDesk(), IsEnabled = item.AddHandler.Settings.Desks.Count > 1 };
            remove.Click += item.OnRemoveDeskClicked;
            menu.Items.Add(rename);
            menu.Items.Add(duplicate);
            menu.Items.Add(remove);
            button.ContextMenu = menu;
            deskPanel.Children.Add(button);
        }

        // The add button is always placed last, after all the desk buttons.
        var add = new Button
        {
            Content = StringTable.AddDeskLabel(),
            Classes = { StringTable.TagClass() },
            FontSize = 12,
            Padding = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(add, StringTable.AddDeskHint());
        add.Click += addHandler.OnAddDeskClicked;
        deskPanel.Children.Add(add);
    }

    private void SelectDesk(int index, bool save = true)
    {
        var prefs = appState.GetSettings();
        // The outgoing desk's current state is stored before switching. Passing save as false
        // skips this, so that desk keeps its stored values.
        if (save) SaveActiveDesk();
        index = Math.Clamp(index, 0, prefs.Desks.Count - 1);
        prefs.ActiveDesk = index;
        var desk = prefs.Desks[index];
        // While isExpanded is true, SaveActiveDesk returns at once. A save triggered during the
        // restore therefore cannot write half-applied values into a desk. The finally block clears
        // the flag even if a step throws.
        isExpanded = true;
        try
        {
            // The symbol is compared case-insensitively and only raised when it actually differs.
            // The underlying below uses an exact comparison instead.
            if (desk.Symbol().Length > 0 && !string.Equals(desk.Symbol(), appState.GetSelectedSymbol(), StringComparison.OrdinalIgnoreCase))
                appState.RaiseRefreshed(desk.Symbol());
            if (desk.Underlying().Length > 0 && desk.Underlying() != prefs.LastUnderlying)
                ApplyUnderlying(desk.Underlying());
            ApplyOptionsView(desk.OptionsView());
            chartStyle.Timeframe(desk.Timeframe());
            candleSetting.ActiveTab = desk.Tab();
            // A stored view that is not a registered page falls back to the chart view.
            SelectPage(controlsByName.ContainsKey(desk.View()) ? desk.View() : StringTable.ViewChart());
        }
        finally
        {
            isExpanded = false;
        }
        // Persists the new active index, then redraws the buttons so the active marker moves.
        SaveSettings();
        RebuildDeskButtons();
    }

    private void SaveActiveDesk()
    {
        var prefs = appState.GetSettings();
        // Skipped during a restore in SelectDesk, and also when the active index does not point at
        // an existing desk.
        if (isExpanded || prefs.ActiveDesk < 0 || prefs.ActiveDesk >= prefs.Desks.Count) return;
        var desk = prefs.Desks[prefs.ActiveDesk];
        desk.View(currentPage);
        // A null selected symbol is stored as an empty string. This matches the Length > 0 checks
        // in SelectDesk.
        desk.Symbol(appState.GetSelectedSymbol() ?? StringTable.Empty());
        desk.OptionsView(prefs.OptionsView);
        desk.Underlying(prefs.LastUnderlying);
        desk.Timeframe(chartStyle.Timeframe());
        desk.Tab(candleSetting.ActiveTab);
    }

    private void SaveSettings()
    {
        try
        {
            // If the save throws, the error is ignored and the settings in memory remain
            // unchanged.
            appState.GetSettings().Save();
        }
        catch
        {
        }
    }

    private void OpenView(string view)
    {
        var cleanup = new DialogCloseCleanup();
        cleanup.Owner = this;
        Control? content = null;
        var name = view;
        if (view == StringTable.ViewChart())
        {
            var sym = (appState.GetSelectedSymbol() ?? StringTable.Empty()).ToUpperInvariant();
            // A non-positive candle length defaults to 60 seconds, which is passed on as 60000
            // milliseconds.
            var sec = appState.GetSettings().CandleSeconds > 0 ? appState.GetSettings().CandleSeconds : 60;
            var tape0 = new ChartPane(appState) { DrawingKey = sym };
            tape0.SetPendingTime(sec * 1000L);
            content = tape0;
            name = sym + StringTable.ChartTitleSuffix();
        }
        else if (view == StringTable.ViewOptions())
        {
            var u = appState.GetSettings().LastUnderlying;
            var v = appState.GetSettings().OptionsView;
            // The stored options view picks the content. Any mode that does not match the price,
            // curve or five market modes falls back to SummaryView.
            if (v == StringTable.OptionsModePrice())
            {
                var price = new PriceChart2(appState);
                price.Caption = u;
                content = price;
            }
            else if (v == StringTable.OptionsModeCurve())
            {
                var curve = new ChartView(appState);
                curve.Caption = u;
                // The curve is taken from the existing curve panel, so the new window shows the
                // same curve object.
                curve.Curve = curvePanel.Curve;
                content = curve;
            }
            else if (v == StringTable.OptionsModeMarket1() || v == StringTable.OptionsModeMarket2() || v == StringTable.OptionsModeMarket3()
                     || v == StringTable.OptionsModeMarket4() || v == StringTable.OptionsModeMarket5())
            {
                var market = new MarketChart(appState);
                market.Symbol = u;
                market.Timeframe = v;
                content = market;
            }
            else
            {
                var wave = new SummaryView(appState);
                wave.SetUnderlying(u);
                wave.SetSpaghetti(appState.GetSettings().WaveSpaghetti);
                wave.SetPalette(appState.GetSettings().WaveColor);
                wave.SetWaveBackground(appState.GetSettings().WaveBackground);
                wave.SetPanelStats(appState.GetSettings().WaveStats);
                content = wave;
            }

            name = u + StringTable.OptionsTitleSeparator() + v;
        }
        else if (view == StringTable.ViewPrices())
        {
            var chart = new PriceChart(appState);
            chart.Timeframe(chartStyle.Timeframe());
            content = chart;
            name = StringTable.PricesTitlePrefix() + chartStyle.Timeframe();
        }
        else if (view == StringTable.ViewDashboard())
        {
            var dashboard = new MacroDashboard(appState);
            dashboard.ActiveTab = candleSetting.ActiveTab;
            content = dashboard;
            name = StringTable.DashboardTitlePrefix() + candleSetting.ActiveTab;
        }
        else if (view == StringTable.ViewBook())
        {
            // The book view places one tape spanning both rows in the first column. The second
            // column holds the other tape above the delta label.
            var book = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.BookGrid()), RowDefinitions = new RowDefinitions(StringTable.BookGrid()) };
            var o = new TradeTapeControl(appState, false);
            Grid.SetRowSpan(o, 2);
            book.Children.Add(o);
            var p = new TradeTapeControl(appState, true);
            Grid.SetColumn(p, 1);
            book.Children.Add(p);
            var pos = new DeltaLabelControl(appState);
            Grid.SetColumn(pos, 1);
            Grid.SetRow(pos, 1);
            book.Children.Add(pos);
            content = book;
            name = StringTable.BookTitle();
        }

        // An unrecognised view name shows an alert and opens no window.
        if (content == null)
        {
            ShowAlert(StringTable.OpenViewTitle(), view + StringTable.OpenViewError(), global::Charting.Theme.Coral);
            return;
        }

        // For a Panel, its children are registered one by one instead of the panel itself. Each
        // one is added to navControls and recorded for removal on close.
        cleanup.ControlsToRemove = content is Panel mosaic ? mosaic.Children.ToList() : new List<Control> { content };
        foreach (var tileControl in cleanup.ControlsToRemove) navControls.Add(tileControl);
        cleanup.ClosingWindow = new Window { Title = StringTable.AppTitlePrefix() + name, Width = 1100, Height = 720, Background = global::Charting.Theme.Bg, Content = content };
        try
        {
            // A failure to copy the main window's icon is ignored, and the window opens without
            // it.
            cleanup.ClosingWindow.Icon = Icon;
        }
        catch
        {
        }

        cleanup.ClosingWindow.Closed += cleanup.OnClosed;
        // Every opened window is tracked so that CloseAllWindows can reach it.
        openWindows.Add(cleanup.ClosingWindow);
        cleanup.ClosingWindow.Show();
        RefreshVisuals();
    }

    private void CloseAllWindows()
    {
        // Iterates over a copy so the list can change while windows close. A window whose Close
        // throws is skipped and the others still close.
        foreach (var w in openWindows.ToList())
            try
            {
                w.Close();
            }
            catch
            {
            }
    }

    private static (string Text, string? Sub) ParseSymbolAndExpiry(string item)
    {
        var text = item;
        var sub = StringTable.Empty();
        var q = item.IndexOf(StringTable.ExpiryOpen(), StringComparison.Ordinal);
        // The split needs the marker after at least one character and a trailing ')'. The expiry
        // part skips two characters from the marker and drops the closing parenthesis.
        if (q > 0 && item.EndsWith(')'))
        {
            text = item[..q];
            sub = item[(q + 2)..^1];
        }

        // Known keys map to fixed labels, and anything else is title-cased. For example, "GOLD"
        // becomes "Gold", and an empty string stays empty.
        text = text == StringTable.AliasKey1() ? StringTable.AliasLabel1()
            : text == StringTable.ViewOptions() ? StringTable.AliasLabel2()
            : text == StringTable.AliasKey3() ? StringTable.AliasLabel3()
            : text == StringTable.AliasKey4() ? StringTable.AliasLabel4()
            : text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant();
        text = text.Replace(StringTable.ReplaceFrom1(), StringTable.ReplaceTo1())
            .Replace(StringTable.ReplaceFrom2(), StringTable.ReplaceTo2())
            .Replace(StringTable.ReplaceFrom3(), StringTable.ReplaceTo3());
        // Only the expiry's first character is upper-cased; the rest keeps its case.
        if (sub.Length > 0) sub = char.ToUpperInvariant(sub[0]) + sub[1..];
        // An empty expiry is returned as null, not as an empty string.
        return (text, sub.Length > 0 ? sub : null);
    }

    private static string GetProductGroup(string item)
    {
        // Upper-casing first makes the prefix checks case-insensitive. The groups are tested in
        // order and the first match wins; anything unmatched goes to the other group.
        var u = item.ToUpperInvariant();
        if (u.StartsWith(StringTable.Group1Prefix1()) || u.StartsWith(StringTable.Group1Prefix2()) || u.StartsWith(StringTable.Group1Prefix3()) || u.StartsWith(StringTable.Group1Prefix4()))
            return StringTable.Group1();
        if (u.StartsWith(StringTable.ViewOptions()) || u.StartsWith(StringTable.ViewDashboard()) || u.StartsWith(StringTable.Group2Prefix3()) || u.StartsWith(StringTable.Group2Prefix4()))
            return StringTable.Group2();
        if (u.StartsWith(StringTable.Group3Prefix1()) || u.StartsWith(StringTable.Group3Prefix2()) || u.StartsWith(StringTable.Group3Prefix3()) || u.StartsWith(StringTable.Group3Prefix4()))
            return StringTable.Group3();
        if (u.StartsWith(StringTable.Group4Prefix1()) || u.StartsWith(StringTable.Group4Prefix2()) || u.StartsWith(StringTable.Group4Prefix3()) || u.StartsWith(StringTable.Group4Prefix4()))
            return StringTable.Group4();
        if (u.StartsWith(StringTable.Group5Prefix1()) || u.StartsWith(StringTable.Group5Prefix2()) || u.StartsWith(StringTable.Group5Prefix3()))
            return StringTable.Group5();
        if (u.StartsWith(StringTable.Group6Prefix1()))
            return StringTable.Group6();
        return StringTable.OtherGroup();
    }

    internal static Control CreateLabeledRow(string item, Control ctrl, bool compact = false)
    {
        // Items that start with the sub-item prefix are indented 22 pixels and drawn in the normal
        // text colour. Other items use the muted colour, and the label text is trimmed either way.
        var sub = item.StartsWith(StringTable.SubItemPrefix());
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(compact ? StringTable.CompactColumns() : StringTable.LabeledRowColumns()) };
        grid.Margin = new Thickness(sub ? 22 : 0, 0, 0, 0);
        grid.Children.Add(new TextBlock
        {
            Text = item.Trim(),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
            Foreground = sub ? global::Charting.Theme.Text : global::Charting.Theme.Muted,
            Margin = new Thickness(0, 0, 24, 0)
        });
        ctrl.VerticalAlignment = VerticalAlignment.Center;
        // In compact mode the control keeps its own horizontal alignment instead of stretching
        // across its column.
        if (!compact) ctrl.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(ctrl, 1);
        grid.Children.Add(ctrl);
        return grid;
    }
}
