using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Flow.Core;

namespace Charting;

/// <summary>
/// The main window's construction and the members its partial files call: the page builders'
/// small helpers, the refresh timer, the tour, the alert cards and the automation modes.
/// </summary>
public sealed partial class MainWindow3 : Window
{
    /// <summary>The one chart pane of the trading page (its partial files reach it under four names).</summary>
    private ChartPane chartPane;
    private ChartPane mainChart => chartPane;
    private ChartPane drawingChart => chartPane;
    private readonly List<(Control, ChartPane)> extraPanes = new();
    private Control accountPanelHost;
    private Button headerSearchButton;
    private Control buy;
    /// <summary>Set while a tour or window capture wants a periodic check; none by default.</summary>
    private EventHandler PeriodicCheck;

    /// <summary>Timeframes offered above each comparison chart, in seconds.</summary>
    private readonly (string, int)[] timeframePresets =
    [
        (StringTable.TimeframeLabel1m(), 60), (StringTable.TimeframeLabel5m(), 300),
        (StringTable.TimeframeLabel15m(), 900), (StringTable.TimeframeLabel1h(), 3600),
    ];
    /// <summary>Timeframes a fractal preset may use, in seconds.</summary>
    private static readonly (string, int)[] PresetDurations =
    [
        (StringTable.TimeframeLabel1m(), 60), (StringTable.TimeframeLabel3m(), 180), (StringTable.TimeframeLabel5m(), 300),
        (StringTable.TimeframeLabel15m(), 900), (StringTable.TimeframeLabel30m(), 1800), (StringTable.TimeframeLabel1h(), 3600),
    ];
    private static readonly (string, int)[] _tfList = PresetDurations;

    public MainWindow3(TradeManager manager)
    {
        appState = manager;
        controlsByName = new();
        buttonsByKey = new();
        navButtons = new();
        navControls = new();
        optionsControls = new();
        curveControls = new();
        pendingButtons = new();
        activeButtons = new();
        chartButtons = new();
        contextButtons = new();
        overflowButtons = new();
        dockedControls = new();
        notificationQueue = new();
        openWindows = new();
        iconPaths = new();
        sessionStart = DateTime.Now;
        Title = StringTable.KN();
        Width = 1480;
        Height = 900;
        MinWidth = 1024;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri(StringTable.DW()))); } catch { }

        alertStack = new StackPanel
        {
            Spacing = 8, Width = 340, Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        navigator = new TourOverlay();
        rootPanel = BuildContentPanel();
        // Each page's nav button can pop its view out into a window of its own.
        foreach (var (key, button) in buttonsByKey)
        {
            var popOut = new MenuItem { Header = StringTable.PopOutView() };
            popOut.Click += (_, _) => OpenView(key);
            button.ContextMenu = new ContextMenu { Items = { popOut } };
        }
        var layers = new Panel();
        layers.Children.Add(rootPanel);
        layers.Children.Add(alertStack);
        layers.Children.Add(navigator);
        Content = layers;

        // Tunnelling, so the window sees a hotkey before a focused control can swallow it.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        refreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, OnRefreshTick);
        Closed += OnWindowClosed;
        StartRefreshTimer();
    }

    /// <summary>Loads the session behind the splash (called by StartupWindow once it opens).</summary>
    public Task RefreshAsync() => InitializeAsync();

    /// <summary>Fades the window body in once the splash has gone.</summary>
    public void PlayEntrance()
    {
        rootPanel.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(320) } };
        rootPanel.Opacity = 0;
        Dispatcher.UIThread.Post(() => rootPanel.Opacity = 1, DispatcherPriority.Background);
        if (!appState.GetSettings().OnboardingDone && !Program.HasInputs && !Program.Debug)
            ShowOnboarding();
    }

    /// <summary>
    /// Every quarter second: link status, account list, balance and risk label, the queued
    /// post-trade journal dialog and a redraw of the visible views.
    /// </summary>
    private void OnRefreshTick(object sender, EventArgs e)
    {
        lastRefresh = DateTime.Now;
        lastTickTicks = lastRefresh.Ticks;
        var link = appState.GetOrders().GetLinkStatus();
        statusLabel.Text = link.ToString();
        statusDot.Background = link == LinkStatus.Connected ? global::Charting.Theme.Accent
            : link == LinkStatus.Error ? global::Charting.Theme.Coral : global::Charting.Theme.Muted;
        List<AccountChoice> accounts;
        lock (appState.GetState().SyncRoot)
            accounts = appState.GetState().GetAccounts().Values.Select(account => new AccountChoice(account.Account, account.Name)).OrderBy(account => account.Id).ToList();
        if (localeCombo.ItemsSource is not List<AccountChoice> shown || !shown.SequenceEqual(accounts))
        {
            isBusy = true;
            localeCombo.ItemsSource = accounts;
            localeCombo.SelectedItem = accounts.FirstOrDefault(account => account.Id == appState.GetAccountId());
            isBusy = false;
        }
        if (countLabel != null) countLabel.Text = appState.GetSelectedSymbol();
        UpdateRiskLabel();
        OpenNextChart();
        RefreshVisuals();
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        refreshTimer.Stop();
        idleTimer?.Stop();
        SaveActiveDesk();
        SaveSettings();
        CloseAllWindows();
        _ = appState.DisposeAsync();
    }

    private void ResetIdleTimer()
    {
        idleTimer?.Stop();
        idleTimer = null;
    }

    // ---- page builders' helpers ---------------------------------------------------------------

    /// <summary>Buttons side by side as one segmented group.</summary>
    private static Control CreateButtonGroup(IEnumerable<Button> buttons)
    {
        var group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        foreach (var button in buttons) group.Children.Add(button);
        return group;
    }

    /// <summary>The body of a drop-down section of the given width.</summary>
    private static StackPanel CreateSection(double width) => new() { Width = width, Spacing = 10, Margin = new Thickness(4) };

    /// <summary>A titled group inside a section; the tip, when given, goes on the title.</summary>
    private static StackPanel AddGroup(StackPanel section, string title, string tip)
    {
        var group = new StackPanel { Spacing = 4 };
        var header = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold };
        header.Classes.Add(StringTable.R());
        if (tip != null) ToolTip.SetTip(header, tip);
        group.Children.Add(header);
        section.Children.Add(group);
        return group;
    }

    /// <summary>A wrapping row of buttons at the end of a group.</summary>
    private static WrapPanel AddWrapRow(StackPanel group)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        group.Children.Add(row);
        return row;
    }

    /// <summary>
    /// A toolbar button that opens the section in a flyout. When isActive is given, the button is
    /// marked active while it returns true.
    /// </summary>
    private static Control CreateMenuSection(string title, StackPanel section, string tip, Func<bool> isActive)
    {
        var button = new Button { Content = title, Flyout = new Flyout { Content = section, Placement = PlacementMode.BottomEdgeAlignedLeft } };
        button.Classes.Add(StringTable.ToggleButtonClass());
        if (tip != null) ToolTip.SetTip(button, tip);
        void Mark() => button.Classes.Set(StringTable.ActiveClass(), isActive?.Invoke() == true);
        Mark();
        button.Flyout.Closed += (_, _) => Mark();
        return button;
    }

    private void PlaceInGrid(Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        chartGrid.Children.Add(control);
    }

    private static GridSplitter CreateSplitter(bool vertical) => new()
    {
        Background = global::Charting.Theme.Line,
        ResizeDirection = vertical ? GridResizeDirection.Columns : GridResizeDirection.Rows,
    };

    private void RefreshChartToggles()
    {
        ApplyCvdVisibility();
        chartButton.Classes.Set(StringTable.ActiveClass(), appState.GetSettings().ShowCvd);
        RefreshVisuals();
    }

    /// <summary>The quantity steps one lot down (the minus button) or up (any other button).</summary>
    private void AnsiColors(Button button) => SetPeriod(appState.GetQuantityLots() + (Equals(button.Content, StringTable.HA()) ? -1 : 1));

    /// <summary>A quantity preset sets the quantity.</summary>
    private void AnsiColors(int lots) => SetPeriod(lots);

    /// <summary>Number typed in a settings box; text that does not parse keeps the fallback.</summary>
    private static double ParseNumber(string text, double fallback) =>
        double.TryParse(text?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>Settings whose label names a key, token or password are typed masked.</summary>
    private static bool IsMaskedSetting(string label) =>
        new[] { "Token", "GexLevelsLicenseKey", "TelegramToken", "FredApiKey", "EiaApiKey", "LseApiKey" }.Any(name => label == StringTable.SettingLabel(name));

    // ---- orders --------------------------------------------------------------------------------

    /// <summary>An order from a button or hotkey goes out only once the confirmation allows it.</summary>
    private Task<bool> TryApplyAsync(int side) => ConfirmOrdersAsync(side);

    private async void SubmitConfirmedAsync(int side)
    {
        if (await ConfirmOrdersAsync(side))
            appState.SubmitMarketOrder(side);
    }

    private void OnFlat(object sender, RoutedEventArgs e) => appState.FlattenPosition();

    // ---- palette, header and sidebar -----------------------------------------------------------

    private void OnSymbolPicked(string symbol)
    {
        appState.RaiseRefreshed(symbol);
        RefreshVisuals();
    }

    private void OnSearchClick(object sender, RoutedEventArgs e) => ShowWatchlist();

    /// <summary>The header's account selector picks the trading account.</summary>
    private void OnLocaleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isBusy || localeCombo.SelectedItem is not AccountChoice account) return;
        appState.SelectAccount(account.Id);
        SaveSettings();
        RefreshVisuals();
    }

    /// <summary>Licence activation: the licence service answers with the page to open, if any.</summary>
    private async void OnLicenseClick(object sender, RoutedEventArgs e)
    {
        var url = await cgd.a(appState.GetSettings().LicenseKey);
        if (url is not null)
            MainWindow2.OpenUrl(url);
        else
            ShowAlert(StringTable.KE(), StringTable.aog(), global::Charting.Theme.Coral);
    }

    /// <summary>Pages of the sidebar: key, label and icon path.</summary>
    private readonly (string, string, string)[] itemDefinitions =
    [
        (StringTable.dH(), StringTable.dH(), IconLibrary.IconChart),
        (StringTable.EE(), StringTable.en(), IconLibrary.IconFlow),
        (StringTable.Ec(), StringTable.EE(), IconLibrary.IconGrid),
        (StringTable.eL(), StringTable.eL(), IconLibrary.IconBars),
        (StringTable.el(), StringTable.el(), IconLibrary.IconGlobe),
        (StringTable.eG(), StringTable.eG(), IconLibrary.IconStack),
        (StringTable.eI(), StringTable.eI(), IconLibrary.IconUser),
        (StringTable.ei(), StringTable.ei(), IconLibrary.IconEye),
    ];

    /// <summary>A sidebar button: its icon over its label; it opens the page of its key.</summary>
    private Control CreateNavItem(string key, string label, string icon)
    {
        var path = IconLibrary.CreateIcon(icon, 20, global::Charting.Theme.Muted, 1.5);
        iconPaths[key] = path;
        var caption = new TextBlock { Text = label, FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var button = new Button
        {
            Content = new StackPanel { Spacing = 3, Children = { path, caption } },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            Padding = new Thickness(2, 8),
        };
        ToolTip.SetTip(button, label);
        var hover = new PathHoverHandlers { PathName = key, ShapePath = path, Owner = this };
        button.Click += hover.OnClicked;
        button.PointerEntered += hover.OnPointerEnter;
        button.PointerExited += hover.OnPointerLeave;
        buttonsByKey[key] = button;
        return button;
    }

    // ---- settings page ---------------------------------------------------------------------------

    /// <summary>The settings page's sections, in the order GetProductGroup names them.</summary>
    private readonly string[] sectionNames = [StringTable.Group1(), StringTable.Group2(), StringTable.Group3(), StringTable.Group4(), StringTable.Group5(), StringTable.Group6(), StringTable.OtherGroup()];

    /// <summary>The settings page opens on its first card.</summary>
    private static bool IsInitialPage((string, string, string, Control) page) => true;

    // ---- alerts ----------------------------------------------------------------------------------

    /// <summary>An alert card: a coloured bar, the title and the message.</summary>
    private static Border CreateAlertCard(string title, string message, IBrush brush)
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        var bar = new Border { Width = 4, Background = brush, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
        var body = new DockPanel();
        DockPanel.SetDock(bar, Dock.Left);
        body.Children.Add(bar);
        body.Children.Add(text);
        return new Border
        {
            Child = body,
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(8),
            Background = global::Charting.Theme.PanelBackground,
            BorderBrush = global::Charting.Theme.Divider,
            BorderThickness = new Thickness(1),
        };
    }

    private void OnIndicatorsChanged() => Dispatcher.UIThread.Post(RefreshVisuals);

    // ---- onboarding and tour -----------------------------------------------------------------------

    /// <summary>Opens the setup guide; finishing it marks onboarding done and saves.</summary>
    private void ShowOnboarding()
    {
        var onboarding = new OnboardingWindow(appState, () => { appState.GetSettings().OnboardingDone = true; SaveSettings(); });
        openWindows.Add(onboarding);
        onboarding.Closed += (_, _) => openWindows.Remove(onboarding);
        onboarding.Show(this);
    }

    /// <summary>Starts the guided tour over the header, the trading page and each page.</summary>
    private void StartTour()
    {
        var locator = new ControlLocator { Owner = this, DefaultKey = currentPage };
        var steps = new List<TourStep>
        {
            new(StringTable.dH(), StringTable.KP(), StringTable.Kq(), locator.GetBusControl),
            new(StringTable.dH(), StringTable.eI(), StringTable.E(), locator.GetButControl),
            new(StringTable.dH(), StringTable.eI(), StringTable.E(), locator.GetBshControl),
            new(StringTable.dH(), StringTable.eN(), StringTable.E(), locator.GetDefaultParent),
            new(StringTable.dH(), StringTable.dH(), StringTable.E(), locator.GetUuControl),
            new(StringTable.dH(), StringTable.dH(), StringTable.E(), locator.GetUvControl),
            new(StringTable.dH(), StringTable.dH(), StringTable.E(), locator.GetUwControl),
            new(StringTable.dH(), StringTable.dH(), StringTable.E(), locator.GetUxControl),
            new(StringTable.dH(), StringTable.dH(), StringTable.E(), locator.GetUyControl),
            new(StringTable.EE(), StringTable.en(), StringTable.E(), locator.GetSpecialControlE),
            new(StringTable.Ec(), StringTable.EE(), StringTable.E(), locator.GetSpecialControlF),
            new(StringTable.eL(), StringTable.eL(), StringTable.E(), locator.GetSpecialControlG),
            new(StringTable.el(), StringTable.el(), StringTable.E(), locator.GetSpecialControlH),
            new(StringTable.eG(), StringTable.eG(), StringTable.E(), locator.GetSpecialControlI),
            new(StringTable.eI(), StringTable.eI(), StringTable.E(), locator.GetSpecialControlJ),
            new(StringTable.ei(), StringTable.ei(), StringTable.E(), locator.GetSpecialControlK),
            new(StringTable.ek(), StringTable.ek(), StringTable.E(), locator.GetSpecialControlL),
        };
        navigator.Show(steps, locator.ActivateKey, locator.ActivateDefault);
    }

    // ---- automation modes (command-line options) ----------------------------------------------------

    private Task ProcessCommandAsync(string outputPath) => CaptureScreenshotAsync(outputPath);

    private Task ConfirmAsync(string inputPath, string outputPath) => PlayMacroAsync(inputPath, outputPath);

    private Task LoadDataAsync() => PlaceDemoOrdersAsync();
}

/// <summary>What the indicator scripts are started through (see SafeInvoker).</summary>
public interface IAiChat
{
    void Initialize();
}

/// <summary>An account in the header's account selector: its id, shown by its name.</summary>
public sealed record AccountChoice(string Id, string Name)
{
    public override string ToString() => string.IsNullOrEmpty(Name) ? Id : Name;
}

/// <summary>The zone drawing tools the trading page's zone menu turns on (key, label, tip).</summary>
internal static class ZoneToolCatalog
{
    public static readonly (string, string, string)[] Tools =
        new[] { Flow.Terminal.Controls.DrawTool.Supply, Flow.Terminal.Controls.DrawTool.Demand, Flow.Terminal.Controls.DrawTool.PriceRange, Flow.Terminal.Controls.DrawTool.Rect }
            .Select(tool => (tool.ToString(), tool.ToString(), tool.ToString())).ToArray();
}

/// <summary>The indicator scripts start through the window's SafeInvoker.</summary>
public sealed partial class IndicatorCache : IAiChat
{
}
