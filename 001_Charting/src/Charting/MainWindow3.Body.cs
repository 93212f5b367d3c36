/*
 * Builds the main window's whole layout in code and returns it as a single root grid. Row 0 holds
 * a header: a toolbar with view, timeframe, fractal, overlay, compare and layout controls, and a
 * right-hand action bar. Rows 1 and 2 hold the watchlist, the chart area, the account panel and
 * the sidebar. One SettingsPanel is created first and set as Owner of every small handler object.
 * Most other clicks and selection changes also subscribe to its methods. Initial active, checked
 * and selected states are read once from appState.GetSettings(). Window fields such as countLabel,
 * chartPane, mainGrid and the host panels are assigned along the way, and ApplyChartView runs only
 * after all of them exist.
 */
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
    /// <summary>
    /// Appends to chartButtons, navButtons and overflowButtons without clearing them, so a second
    /// call would leave duplicate buttons in those lists.
    /// </summary>
    Control BuildContent2()
    {
        // The one SettingsPanel built here carries state between handlers, such as PresetCombo,
        // ClusterButtons and ChartLayoutButtons, which are filled further down.
        SettingsPanel panel = new SettingsPanel();
        // Owner links the panel back to this window.
        panel.Owner = this;
        // Children are later placed in rows 0–2 and columns 0–2, and the header spans three
        // columns, so the StringTable definitions must yield at least three rows and three
        // columns.
        Grid root = new Grid { RowDefinitions = new RowDefinitions(StringTable.MainRows()), ColumnDefinitions = new ColumnDefinitions(StringTable.MainColumns()) };
        WrapPanel toolbar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6), VerticalAlignment = VerticalAlignment.Center };
        toolbar.Classes.Add(StringTable.ToolbarClass());
        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 6, 8, 6), VerticalAlignment = VerticalAlignment.Top };
        // countLabel is a window field used as the content of the profile button, so changing its
        // Text changes what the button shows.
        countLabel = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        Button profileButton = new Button { Classes = { StringTable.HeaderButtonClass() }, Content = countLabel, Padding = new Thickness(8, 3) };
        ToolTip.SetTip(profileButton, StringTable.ProfileTip());
        profileButton.Click += panel.OnRefreshClicked;
        toolbar.Children.Add(profileButton);

        (string Label, string View)[] views = [(StringTable.FirstViewLabel(), StringTable.FirstViewKey()),
        (StringTable.SecondViewLabel(), StringTable.SecondViewKey()) ];
        // Each view gets its own ChartViewHandler. The button's Tag stores the same view key, so a
        // button in chartButtons can be matched to its view.
        foreach ((string label, string view) in views)
        {
            ChartViewHandler handler = new ChartViewHandler { Owner = panel, ViewName = view };
            Button button = new Button { Content = label, Classes = { StringTable.ToggleButtonClass() }, Tag = handler.ViewName };
            button.Click += handler.Execute;
            chartButtons.Add(button);
        }
        // The group is built only after the loop, so it contains every view button.
        toolbar.Children.Add(CreateButtonGroup(chartButtons));

        (string Label, int Seconds)[] timeframes = [(StringTable.TimeframeLabel5s(), 5), (StringTable.TimeframeLabel15s(), 15), (StringTable.TimeframeLabel30s(), 30), (StringTable.TimeframeLabel1m(), 60), (StringTable.TimeframeLabel3m(), 180), (StringTable.TimeframeLabel5m(), 300), (StringTable.TimeframeLabel15m(), 900), (StringTable.TimeframeLabel30m(), 1800), (StringTable.TimeframeLabel1h(), 3600)];
        // Seconds run from 5 to 3600, so the "1m" entry carries 60 and "1h" carries 3600. The int
        // is stored both on the handler and on the button's Tag.
        foreach ((string label, int seconds) in timeframes)
        {
            TimeframeHandler handler = new TimeframeHandler { Owner = panel, Timeframe = seconds };
            Button button = new Button { Content = label, Classes = { StringTable.ToggleButtonClass() }, Tag = handler.Timeframe, Padding = new Thickness(7, 3) };
            button.Click += handler.Execute;
            navButtons.Add(button);
        }
        toolbar.Children.Add(CreateButtonGroup(navButtons));
        toolbar.Children.Add(CreateSeparator());

        StackPanel fractalSection = CreateSection(360);
        // AddGroup adds a titled group to the section, and AddWrapRow adds a wrapping row inside
        // it for the buttons.
        WrapPanel lensRow = AddWrapRow(AddGroup(fractalSection, StringTable.LensGroupTitle(), StringTable.LensGroupTip()));
        (string Label, string Lens)[] lenses = [(StringTable.LensLabel1(), StringTable.LensKey1()), (StringTable.LensLabel2(), StringTable.LensKey2()), (StringTable.LensLabel3(), StringTable.LensKey3()), (StringTable.LensLabel4(), StringTable.LensKey4())];
        foreach ((string label, string lens) in lenses)
        {
            FractalLensHandler handler = new FractalLensHandler { Owner = panel, Lens = lens };
            Button button = new Button { Content = label, Classes = { StringTable.ToggleButtonClass() }, Tag = handler.Lens };
            // A lens button starts active only when its key equals the saved FractalLens. With
            // distinct keys, at most one button starts active. These buttons go to overflowButtons
            // rather than navButtons.
            button.Classes.Set(StringTable.ActiveClass(), appState.GetSettings().FractalLens == handler.Lens);
            button.Click += handler.Execute;
            overflowButtons.Add(button);
            lensRow.Children.Add(button);
        }

        StackPanel presetGroup = AddGroup(fractalSection, StringTable.PresetGroupTitle(), StringTable.PresetGroupTip());
        StackPanel presetRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        presetGroup.Children.Add(presetRow);
        // The list starts with the "no preset" sentinel, followed by the names of the saved
        // presets.
        List<string> presetNames = new List<string> { StringTable.NoPresetItem() };
        presetNames.AddRange(appState.GetSettings().FractalPresets.Select(DelegateCache.Instance.GetPresetName));
        // The saved preset is selected only if its name is in the list. A saved name with no
        // matching preset falls back to the sentinel entry rather than leaving the box empty.
        panel.PresetCombo = new ComboBox { ItemsSource = presetNames, MinWidth = 200, VerticalAlignment = VerticalAlignment.Center, SelectedItem = presetNames.Contains(appState.GetSettings().FractalPreset) ? appState.GetSettings().FractalPreset : StringTable.NoPresetItem() };
        ToolTip.SetTip(panel.PresetCombo, StringTable.PresetComboTip());
        panel.PresetCombo.SelectionChanged += panel.OnPresetChanged;
        // fractalPresetBox and panel.PresetCombo refer to the same ComboBox.
        fractalPresetBox = panel.PresetCombo;
        presetRow.Children.Add(panel.PresetCombo);
        Button presetButton = new Button { Content = StringTable.PresetButtonLabel() };
        ToolTip.SetTip(presetButton, StringTable.PresetButtonTip());
        presetButton.Click += panel.OnReloadClicked;
        presetRow.Children.Add(presetButton);

        // clusterLabels and clusterKeys are parallel arrays paired by index, and the last entry
        // reuses the first lens label and key. The loop is bounded by clusterLabels.Length, so
        // clusterKeys must be at least as long.
        string[] clusterLabels = [StringTable.ClusterLabel1(), StringTable.ClusterLabel2(), StringTable.ClusterLabel3(), StringTable.LensLabel1()];
        string[] clusterKeys = [StringTable.ClusterKey1(), StringTable.ClusterKey2(), StringTable.ClusterKey3(), StringTable.LensKey1()];
        WrapPanel clusterRow = AddWrapRow(AddGroup(fractalSection, StringTable.ClusterGroupTitle(), StringTable.ClusterGroupTip()));
        // The list is replaced before filling. Because handler.Owner is this panel, the Add below
        // fills panel.ClusterButtons.
        panel.ClusterButtons = new List<Button>();
        for (int i = 0; i < clusterLabels.Length; i++)
        {
            FractalClusterHandler handler = new FractalClusterHandler { Owner = panel, Clusters = clusterKeys[i] };
            handler.ClusterButton = new Button { Content = clusterLabels[i], Classes = { StringTable.ToggleButtonClass() } };
            // Active when the saved FractalClusters equals this button's key, for example on the
            // fourth button when FractalClusters holds LensKey1.
            handler.ClusterButton.Classes.Set(StringTable.ActiveClass(), appState.GetSettings().FractalClusters == handler.Clusters);
            handler.ClusterButton.Click += handler.Execute;
            handler.Owner.ClusterButtons.Add(handler.ClusterButton);
            clusterRow.Children.Add(handler.ClusterButton);
        }
        // Only this section passes a fourth argument, panel.IsLensNotDefault. The overlay and
        // compare sections pass null.
        toolbar.Children.Add(CreateMenuSection(StringTable.FractalSectionTitle(), fractalSection, StringTable.FractalSectionTip(), panel.IsLensNotDefault));

        StackPanel overlaySection = CreateSection(380);
        WrapPanel levelsRow = AddWrapRow(AddGroup(overlaySection, StringTable.OverlayGroupTitle(), null));
        // Each AddToggleButton call takes a label, a getter/setter pair on the panel and an
        // optional tip, where null passes no tip text.
        panel.AddToggleButton(levelsRow, StringTable.OptionsLevelsLabel(), panel.GetShowOptionsLevels, panel.SetShowOptionsLevels, StringTable.OptionsLevelsTip());
        panel.AddToggleButton(levelsRow, StringTable.SessionLevelsLabel(), panel.GetSessionLevels, panel.SetSessionLevels, null);
        panel.AddToggleButton(levelsRow, StringTable.VwapBandsLabel(), panel.GetVwapBands, panel.SetVwapBands, null);
        panel.AddToggleButton(levelsRow, StringTable.TpoLabel(), panel.GetShowTpo, panel.SetShowTpo, StringTable.TpoTip());
        panel.ZoneToolsButton = new Button { Content = StringTable.ZoneToolsLabel(), Classes = { StringTable.ToggleButtonClass() } };
        ToolTip.SetTip(panel.ZoneToolsButton, StringTable.ZoneToolsTip());
        MenuFlyout zoneMenu = new MenuFlyout();
        // Each catalog entry is a triple. Item1 is the key stored on the handler, Item2 is the
        // menu header, and Item3 is not used here.
        foreach ((string, string, string) tool in ZoneToolCatalog.Tools)
        {
            ZoneToolHandler handler = new ZoneToolHandler { Owner = panel, ZoneTool = tool.Item1 };
            // ZoneTools is a comma-separated string compared by exact match without trimming. With
            // "x,y" the keys x and y are checked, but with "x, y" the second part is " y" and does
            // not match y.
            handler.ZoneMenuItem = new MenuItem { Header = tool.Item2, ToggleType = MenuItemToggleType.CheckBox, IsChecked = appState.GetSettings().ZoneTools.Split(',').Contains(handler.ZoneTool) };
            handler.ZoneMenuItem.Click += handler.Execute;
            zoneMenu.Items.Add(handler.ZoneMenuItem);
        }
        panel.ZoneToolsButton.Flyout = zoneMenu;
        // The button shows as active whenever ZoneTools is non-empty. An empty string splits into
        // one empty element, so no item is checked unless a tool key is itself empty.
        panel.ZoneToolsButton.Classes.Set(StringTable.ActiveClass(), appState.GetSettings().ZoneTools.Length > 0);
        levelsRow.Children.Add(panel.ZoneToolsButton);

        WrapPanel flowRow = AddWrapRow(AddGroup(overlaySection, StringTable.FlowGroupTitle(), null));
        panel.AddToggleButton(flowRow, StringTable.HeatmapLabel(), panel.GetShowHeatmap, panel.SetShowHeatmap, StringTable.HeatmapTip());
        panel.AddToggleButton(flowRow, StringTable.BubblesLabel(), panel.GetShowBubbles, panel.SetShowBubbles, null);
        panel.AddToggleButton(flowRow, StringTable.OptFlowLabel(), panel.GetShowOptFlow, panel.SetShowOptFlow, null);
        // Only the delta-row toggle's return value is kept, in chartToggle.
        chartToggle = panel.AddToggleButton(flowRow, StringTable.DeltaRowLabel(), panel.GetShowDeltaRow, panel.SetShowDeltaRow, StringTable.DeltaRowTip());

        WrapPanel profileRow = AddWrapRow(AddGroup(overlaySection, StringTable.VolumeProfileGroupTitle(), null));
        panel.AddToggleButton(profileRow, StringTable.VpPrevRthLabel(), panel.GetVpPrevRth, panel.SetVpPrevRth, null);
        panel.AddToggleButton(profileRow, StringTable.VpOvnLabel(), panel.GetVpOvn, panel.SetVpOvn, null);
        panel.AddToggleButton(profileRow, StringTable.VpRthLabel(), panel.GetVpRth, panel.SetVpRth, null);
        // Unlike the other toggles, this button gets no initial active class here. Its click goes
        // to panel.OnBubblesToggled, and it is also kept as secondaryButton.
        panel.ToggleButton = new Button { Content = StringTable.ToggleButtonLabel(), Classes = { StringTable.ToggleButtonClass() } };
        ToolTip.SetTip(panel.ToggleButton, StringTable.ToggleButtonTip());
        panel.ToggleButton.Click += panel.OnBubblesToggled;
        secondaryButton = panel.ToggleButton;
        profileRow.Children.Add(panel.ToggleButton);
        toolbar.Children.Add(CreateMenuSection(StringTable.OverlaySectionTitle(), overlaySection, StringTable.OverlaySectionTip(), null));

        StackPanel compareSection = CreateSection(320);
        WrapPanel cvdRow = AddWrapRow(AddGroup(compareSection, StringTable.CvdGroupTitle(), null));
        // The CVD toggle also starts without an active class, and it is stored in the window's
        // chartButton field.
        chartButton = new Button { Content = StringTable.CvdButtonLabel(), Classes = { StringTable.ToggleButtonClass() } };
        chartButton.Click += panel.OnCvdToggled;
        cvdRow.Children.Add(chartButton);
        StackPanel cvdCompareGroup = AddGroup(compareSection, StringTable.CvdCompareTitle(), null);
        List<string> cvdSymbols = new List<string> { StringTable.NoCompareItem() };
        // The CVD symbol list is mapped through ToUpperKey, while the price list below uses
        // ToUpperValue, so the two lists are built with different delegates.
        cvdSymbols.AddRange(appState.GetSettings().Watchlist.Select(DelegateCache.Instance.ToUpperKey));
        // A null or empty CvdCompare selects the sentinel. Otherwise the saved symbol is
        // upper-cased to match the upper-cased list entries.
        chartCombo = new ComboBox { ItemsSource = cvdSymbols, MinWidth = 140, SelectedItem = string.IsNullOrEmpty(appState.GetSettings().CvdCompare) ? StringTable.NoCompareItem() : appState.GetSettings().CvdCompare.ToUpperInvariant() };
        chartCombo.SelectionChanged += panel.OnCvdCompareChanged;
        cvdCompareGroup.Children.Add(chartCombo);
        StackPanel priceCompareGroup = AddGroup(compareSection, StringTable.PriceCompareTitle(), StringTable.PriceCompareTip());
        StackPanel priceCompareRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        priceCompareGroup.Children.Add(priceCompareRow);
        List<string> priceSymbols = new List<string> { StringTable.NoCompareItem() };
        priceSymbols.AddRange(appState.GetSettings().Watchlist.Select(DelegateCache.Instance.ToUpperValue));
        // Selection follows the same rule as the CVD box: the sentinel for null or empty,
        // otherwise the invariant upper-case form of PriceCompare.
        panel.PriceCompareCombo = new ComboBox { ItemsSource = priceSymbols, MinWidth = 140, SelectedItem = string.IsNullOrEmpty(appState.GetSettings().PriceCompare) ? StringTable.NoCompareItem() : appState.GetSettings().PriceCompare.ToUpperInvariant() };
        panel.PriceCompareCombo.SelectionChanged += panel.OnPriceCompareChanged;
        priceCompareRow.Children.Add(panel.PriceCompareCombo);
        // The mode box offers three fixed strings, and the saved PriceCompareMode is used directly
        // as SelectedItem, so it has to equal one of them to show as selected.
        panel.PriceCompareModeCombo = new ComboBox { ItemsSource = new string[] { StringTable.PriceCompareMode1(), StringTable.PriceCompareMode2(), StringTable.PriceCompareMode3() }, MinWidth = 90, SelectedItem = appState.GetSettings().PriceCompareMode };
        panel.PriceCompareModeCombo.SelectionChanged += panel.OnPriceCompareModeChanged;
        priceCompareRow.Children.Add(panel.PriceCompareModeCombo);
        toolbar.Children.Add(CreateMenuSection(StringTable.CompareSectionTitle(), compareSection, StringTable.CompareSectionTip(), null));

        (string Key, string Label, string Tip)[] layouts = [(StringTable.LayoutKey1(), StringTable.LayoutLabel1(), StringTable.LayoutTip1()),
        (StringTable.LayoutKey2(), StringTable.LayoutLabel2(), StringTable.LayoutTip2()),
        (StringTable.LayoutKey3(), StringTable.LayoutLabel3(), StringTable.LayoutTip3()),
        (StringTable.LayoutKey4(), StringTable.LayoutLabel4(), StringTable.LayoutTip4()) ];
        // The list holds (button, layout key) pairs. The buttons are not placed in a row inside
        // the loop; they reach the toolbar only through the projection after it.
        panel.ChartLayoutButtons = new List<(Button, string)>();
        foreach ((string key, string label, string tip) in layouts)
        {
            ChartLayoutHandler handler = new ChartLayoutHandler { Owner = panel, Layout = key };
            Button button = new Button { Content = label, Classes = { StringTable.ToggleButtonClass() }, FontSize = 13, Padding = new Thickness(7, 1) };
            ToolTip.SetTip(button, tip);
            // A layout button starts active only when the saved ChartLayout equals its key.
            button.Classes.Set(StringTable.ActiveClass(), appState.GetSettings().ChartLayout == handler.Layout);
            button.Click += handler.Execute;
            handler.Owner.ChartLayoutButtons.Add((button, handler.Layout));
        }
        toolbar.Children.Add(CreateSeparator());
        // GetButton projects each pair to its Button, so the group shows the layout buttons in the
        // order of the layouts array.
        toolbar.Children.Add(CreateButtonGroup(panel.ChartLayoutButtons.Select(DelegateCache.Instance.GetButton)));

        // subtitleLabel starts hidden, and it is the first item of the right-hand action bar.
        subtitleLabel = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), IsVisible = false };
        actions.Children.Add(subtitleLabel);
        Button primaryDialogButton = new Button { Content = StringTable.PrimaryDialogLabel(), Classes = { StringTable.HeaderButtonClass() } };
        ToolTip.SetTip(primaryDialogButton, StringTable.PrimaryDialogTip());
        primaryDialogButton.Click += panel.OnShowPrimaryDialog;
        actions.Children.Add(primaryDialogButton);
        Button secondaryDialogButton = new Button { Content = StringTable.SecondaryDialogLabel(), Classes = { StringTable.HeaderButtonClass() } };
        ToolTip.SetTip(secondaryDialogButton, StringTable.SecondaryDialogTip());
        secondaryDialogButton.Click += panel.OnShowSecondaryDialog;
        actions.Children.Add(secondaryDialogButton);

        // Menu order is settings, copy, a separator, then alert. Only the alert item has no
        // tooltip.
        MenuFlyout menu = new MenuFlyout();
        MenuItem settingsItem = new MenuItem { Header = StringTable.SettingsItemLabel() };
        ToolTip.SetTip(settingsItem, StringTable.SettingsItemTip());
        settingsItem.Click += panel.OnShowSettingsDialog;
        MenuItem copyItem = new MenuItem { Header = StringTable.CopyItemLabel() };
        ToolTip.SetTip(copyItem, StringTable.CopyItemTip());
        copyItem.Click += panel.OnCopyClicked;
        MenuItem alertItem = new MenuItem { Header = StringTable.AlertItemLabel() };
        alertItem.Click += panel.OnShowAlertDialog;
        menu.Items.Add(settingsItem);
        menu.Items.Add(copyItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(alertItem);
        StackPanel menuContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        menuContent.Children.Add(new TextBlock { Text = StringTable.MenuButtonText(), VerticalAlignment = VerticalAlignment.Center });
        menuContent.Children.Add(IconLibrary.CreateIcon(StringTable.MenuIconGlyph(), 10, global::Charting.Theme.MutedBrush, 1.6));
        // The button opens the flyout when clicked; its content is a text label followed by an
        // icon.
        Button menuButton = new Button { Classes = { StringTable.HeaderButtonClass() }, Flyout = menu, Content = menuContent };
        ToolTip.SetTip(menuButton, StringTable.MenuButtonTip());
        actions.Children.Add(menuButton);
        Button resetButton = new Button { Content = StringTable.ResetButtonLabel(), Classes = { StringTable.HeaderButtonClass() } };
        ToolTip.SetTip(resetButton, StringTable.ResetButtonTip());
        resetButton.Click += panel.OnResetDefaults;
        actions.Children.Add(resetButton);

        DockPanel header = new DockPanel();
        // actions is docked right and added before toolbar. DockPanel fills its remaining space
        // with the last child by default, so toolbar takes whatever width the action bar leaves.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(toolbar);
        Control headerHost;
        // Without card styling the header gets a one-unit bottom border; with cards it is wrapped
        // as a card instead.
        if (!global::Charting.Theme.UsesCards())
            headerHost = WrapWithBorder(header, new Thickness(0, 0, 0, 1));
        else
            headerHost = WrapCard(header, null);
        headerPanel = headerHost;
        // The header stays in the default row 0 and spans all three columns.
        Grid.SetColumnSpan(headerHost, 3);
        root.Children.Add(headerHost);

        Control watchlist = TrackVisual(new WatchlistPanel(appState));
        // The watchlist host is stored as footerPanel. It sits in column 0 and spans rows 1 and 2.
        Control watchlistHost = footerPanel = WrapWithOptionalBorder(watchlist, new Thickness(0, 0, 1, 0));
        Grid.SetRow(watchlistHost, 1);
        Grid.SetRowSpan(watchlistHost, 2);
        root.Children.Add(watchlistHost);

        // TrackVisual returns a Control, so each result is cast back to its concrete type.
        // chartPane has to exist first because ScatterChart takes it in its constructor.
        chartPane = (ChartPane)TrackVisual(new ChartPane(appState));
        chartPanel = (LadderControl)TrackVisual(new LadderControl(appState));
        progressView = (ScatterChart)TrackVisual(new ScatterChart(appState, chartPane));
        // After a drag on the chart pane completes, panel.RefreshToggleState runs.
        chartPane.AddDragCompletedHandler(panel.RefreshToggleState);
        // Inside mainGrid the chart area takes the default column 0, the splitter column 1 and the
        // scatter chart column 2.
        mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.MainGridColumns()) };
        mainGrid.Children.Add(BuildChartArea());
        cvdSplitter = new GridSplitter { Background = global::Charting.Theme.SplitterBrush, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(cvdSplitter, 1);
        mainGrid.Children.Add(cvdSplitter);
        Border scatterHost = WrapWithBorder(progressView, new Thickness(0));
        Grid.SetColumn(scatterHost, 2);
        mainGrid.Children.Add(scatterHost);
        // A plain Panel lays mainGrid and the ladder control over each other in the same space.
        // The ladder is added later, so it is drawn on top.
        Panel chartStack = new Panel();
        chartStack.Children.Add(mainGrid);
        chartStack.Children.Add(chartPanel);
        // The chart card is stored as dialogPanel and goes in row 1, column 1.
        Control chartHost = dialogPanel = WrapCard(chartStack, null);
        Grid.SetRow(chartHost, 1);
        Grid.SetColumn(chartHost, 1);
        root.Children.Add(chartHost);

        // The account panel fills row 2, column 1, under the chart card.
        Control accountHost = accountPanelHost = WrapCard(TrackVisual(new AccountPanel(appState)), null);
        Grid.SetRow(accountHost, 2);
        Grid.SetColumn(accountHost, 1);
        root.Children.Add(accountHost);

        Control sidebar = BuildContent();
        // The sidebar comes from BuildContent, is stored as overlayPanel, and sits in column 2
        // across rows 1 and 2 with a left border.
        Control sidebarHost = overlayPanel = WrapWithOptionalBorder(sidebar, new Thickness(1, 0, 0, 0));
        Grid.SetRow(sidebarHost, 1);
        Grid.SetRowSpan(sidebarHost, 2);
        Grid.SetColumn(sidebarHost, 2);
        root.Children.Add(sidebarHost);

        // ApplyChartView runs last with the saved view, once every button list and host field used
        // by the window exists.
        ApplyChartView(appState.GetSettings().ChartView);
        return root;
    }
}
