/*
 * Builds the main window's chrome: the command-palette entry list, a six-hour periodic timer, the
 * docked content area with its keyed pages, and the custom title bar. BuildContentPanel puts a
 * header at the top, then an optional sidebar or toolbar, then one host panel holding every page
 * from controlsByName, and finally selects a start page. BuildHeader hands window dragging, the
 * locale combo and the window buttons to a TitleBarHandler. It fills buttonsByKey with one
 * navigation button per page key, using the same keys that BuildContentPanel uses in
 * controlsByName.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Diagnostics;
using App.Resources;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Shared model passed to the PriceChart and MacroDashboard pages and exposed unchanged through
    /// HostContext.
    /// </summary>
    private readonly TradeManager appState;
    private readonly DispatcherTimer refreshTimer;
    private long lastTickTicks;
    /// <summary>
    /// Page key to page control, filled by BuildContentPanel; every value becomes a child of the
    /// one page host panel.
    /// </summary>
    private readonly Dictionary<string, Control> controlsByName;
    /// <summary>
    /// Page key to its title-bar navigation button, filled by BuildHeader with the same keys as
    /// controlsByName.
    /// </summary>
    private readonly Dictionary<string, Button> buttonsByKey;
    private readonly List<Button> navButtons;
    private readonly List<Control> navControls;
    private TextBlock riskUnitText;
    private TextBlock subtitleLabel;
    private DateTime sessionStart;
    private DateTime lastRefresh;
    private int refreshAttempts;
    private TextBlock statusLabel;
    private TextBlock headerCaption;
    private TextBlock footerLabel;
    private TextBlock hintText;
    private TextBlock countLabel;
    private Border statusDot;
    private ComboBox localeCombo;
    private TextBox periodTextBox;
    private global::App.Views.LadderControl chartPanel;
    private global::Charting2.ScatterChart progressView;
    private Grid mainGrid;
    private GridSplitter cvdSplitter;
    private Button chartButton;
    private Button secondaryButton;
    private ComboBox chartCombo;
    private global::App.Views.PriceChart2 itemView;
    private global::App.Views.MarketChart detailView;
    private global::App.Views.PriceChart chartStyle;
    private global::App.Views.MacroDashboard candleSetting;
    private global::Charting2.ChartView curvePanel;
    private global::App.Views.SummaryView summaryView;
    private readonly List<Control> optionsControls;
    private readonly List<Control> curveControls;
    private readonly List<Button> pendingButtons;
    private readonly List<Button> activeButtons;
    private Button chartToggle;
    private ComboBox languageSelector;
    private TextBlock hintLabel;
    private bool isCollapsed;
    private string selectedKey;
    private readonly List<Button> chartButtons;
    private readonly List<Button> contextButtons;
    private readonly List<Button> overflowButtons;
    private ComboBox fractalPresetBox;
    private ComboBox densitySelector;
    private bool isBusy;
    private global::App.Views.LadderControl pageState;
    /// <summary>
    /// Replaced on each successful StartRefreshTimer call.
    /// </summary>
    private DispatcherTimer idleTimer;
    private bool isClosing;
    private Grid chartGrid;
    private Control activePanel;
    private WorkspacePanel layoutListener;
    private ClusterSettingsPanel clipboardHelper;
    private readonly List<Control> dockedControls;
    private global::App.Views.JournalCalendar chartView;
    private int selectedIndex;
    private StackPanel alertStack;
    private DateTime lastSyncTime;
    private double cachedValue;
    private string pendingMessage;
    private DateTime nextRefreshTime;
    private readonly Queue<global::App.Controls.Notification> notificationQueue;
    private JournalForm activeChart;
    private string currentPage;
    private StackPanel deskPanel;
    private bool isExpanded;
    private readonly List<Window> openWindows;
    private readonly Dictionary<string, Avalonia.Controls.Shapes.Path> iconPaths;
    private TourOverlay navigator;
    private Control rootPanel;
    private Control contentPanel;
    private Control headerPanel;
    private Control footerPanel;
    private Control dialogPanel;
    private Control overlayPanel;
    private Control statusPanel;

    /// <summary>
    /// Builds the palette through a MenuBuilder that owns the list, so entries come back in the
    /// order they are added here. Some entries are added through helpers and others directly as
    /// PaletteCommands bound to builder methods. The third argument of several AddItem calls is a
    /// page key that BuildContentPanel also registers.
    /// </summary>
    private List<SymbolPickerWindow.PaletteCommand> BuildMenuEntries()
    {
      var builder = new MenuBuilder();
      builder.Owner = this;
      // The list must exist before the first AddItem, because the direct MenuItems.Add calls below
      // append to it.
      builder.MenuItems = new List<SymbolPickerWindow.PaletteCommand>();
      builder.AddItem(StringTable.dG(), StringTable.dg(), StringTable.dH(), null);
      // Each direct entry stores a builder method as its action, so the builder stays reachable
      // through the returned commands.
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dh(), StringTable.dI(), builder.ToggleTpo));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.di(), StringTable.dJ(), builder.OpenDetails));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dj(), StringTable.dK(), builder.OpenAbout));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dk(), StringTable.dL(), builder.OpenReport));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dl(), StringTable.dM(), builder.RefreshView));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dm(), StringTable.dN(), builder.ReloadData));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.dn(), StringTable.dO(), builder.OpenHistory));
      // Load entries; the last three share the same third argument.
      builder.AddLoadItem(StringTable.@do(), StringTable.dP(), StringTable.aM());
      builder.AddLoadItem(StringTable.dp(), StringTable.dQ(), StringTable.am());
      builder.AddLoadItem(StringTable.dq(), StringTable.dR(), StringTable.dr());
      builder.AddLoadItem(StringTable.dS(), StringTable.ds(), StringTable.dT());
      builder.AddLoadItem(StringTable.dt(), StringTable.dU(), StringTable.du());
      builder.AddLoadItem(StringTable.dV(), StringTable.dv(), StringTable.dW());
      builder.AddLoadItem(StringTable.dw(), StringTable.dX(), StringTable.dx());
      builder.AddLoadItem(StringTable.dY(), StringTable.dy(), StringTable.dZ());
      builder.AddLoadItem(StringTable.dz(), StringTable.EA(), StringTable.dZ());
      builder.AddLoadItem(StringTable.Ea(), StringTable.EB(), StringTable.dZ());
      builder.AddItem(StringTable.Eb(), StringTable.EC(), StringTable.Ec(), null);
      builder.AddItem(StringTable.ED(), StringTable.Ed(), StringTable.EE(), null);
      // Apply entries; some pass the same string as both second and third argument.
      builder.AddApplyItem(StringTable.Ee(), StringTable.EF(), StringTable.Ef());
      builder.AddApplyItem(StringTable.EG(), StringTable.Eg(), StringTable.EH());
      builder.AddApplyItem(StringTable.Eh(), StringTable.EI(), StringTable.EI());
      builder.AddApplyItem(StringTable.Ei(), StringTable.EJ(), StringTable.Ej());
      builder.AddApplyItem(StringTable.EK(), StringTable.Ek(), StringTable.Ek());
      builder.AddApplyItem(StringTable.EL(), StringTable.El(), StringTable.EM());
      builder.AddApplyItem(StringTable.Em(), StringTable.EN(), StringTable.En());
      builder.AddApplyItem(StringTable.EO(), StringTable.Eo(), StringTable.EP());
      builder.AddApplyItem(StringTable.Ep(), StringTable.EQ(), StringTable.Eq());
      builder.AddApplyItem(StringTable.ER(), StringTable.Er(), StringTable.ES());
      builder.AddApplyItem(StringTable.Es(), StringTable.ET(), StringTable.Et());
      // Replace entries; some reuse the first argument as the third.
      builder.AddReplaceItem(StringTable.Bf(), StringTable.EU(), StringTable.Bf());
      builder.AddReplaceItem(StringTable.Eu(), StringTable.EV(), StringTable.Ev());
      builder.AddReplaceItem(StringTable.EW(), StringTable.Ew(), StringTable.EW());
      builder.AddReplaceItem(StringTable.EX(), StringTable.Ex(), StringTable.EY());
      builder.AddReplaceItem(StringTable.Ey(), StringTable.EZ(), StringTable.Ez());
      builder.AddReplaceItem(StringTable.eA(), StringTable.ea(), StringTable.eB());
      builder.AddReplaceItem(StringTable.eb(), StringTable.eC(), StringTable.ec());
      builder.AddReplaceItem(StringTable.eD(), StringTable.ed(), StringTable.eD());
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.eE(), StringTable.ee(), builder.AddDesk));
      builder.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(StringTable.eF(), StringTable.ef(), builder.RenameCurrentDesk));
      builder.AddItem(StringTable.eG(), StringTable.eg(), StringTable.eG(), null);
      builder.AddItem(StringTable.eH(), StringTable.eh(), StringTable.eI(), null);
      builder.AddItem(StringTable.ei(), StringTable.eJ(), StringTable.ei(), null);
      builder.AddItem(StringTable.ej(), StringTable.eK(), StringTable.ek(), null);
      // The returned list is the builder's own instance, not a copy.
      return builder.MenuItems;
    }

    /// <summary>
    /// Returns early when PeriodicCheck is null, so the timer is never given a null handler.
    /// Otherwise it calls ResetIdleTimer, then replaces idleTimer with a new one.
    /// </summary>
    public void StartRefreshTimer()
    {
      if (PeriodicCheck == null)
        return;
      ResetIdleTimer();
      // Fires PeriodicCheck every six hours at background priority once started.
      idleTimer = new DispatcherTimer(TimeSpan.FromHours(6.0), DispatcherPriority.Background, new EventHandler(PeriodicCheck));
      idleTimer.Start();
    }

    public TradeManager HostContext => appState;

    /// <summary>
    /// With LastChildFill set, the child added last (the page host) takes all the remaining space.
    /// That makes the order of additions matter: header on top, then the sidebar on the left or the
    /// toolbar on top, then the pages.
    /// </summary>
    private Control BuildContentPanel()
    {
      var dockPanel = new DockPanel{ LastChildFill = true };
      // The sidebar theme uses the alternate header, and the default theme uses BuildHeader with
      // its navigation buttons.
      var ap = global::Charting.Theme.UsesSidebar() ? BuildHeader2() : BuildHeader();
      DockPanel.SetDock(ap, Dock.Top);
      dockPanel.Children.Add(ap);
      // The sidebar is added only when the theme asks for it and the program is not in debug mode.
      // In debug mode with the sidebar theme, neither sidebar nor toolbar is added.
      if (global::Charting.Theme.UsesSidebar() && !Program.Debug)
      {
        var aq = BuildSidebar();
        DockPanel.SetDock(aq, Dock.Left);
        dockPanel.Children.Add(aq);
      }
      var panel = new Panel();
      // Indexer assignment means a repeated key would replace the earlier page instead of
      // throwing.
      controlsByName[StringTable.dH()] = BuildContent2();
      controlsByName[StringTable.EE()] = BuildLayout();
      controlsByName[StringTable.Ec()] = CreateSummaryPanel();
      // Both views are built on appState and kept in fields before being wrapped, so later code
      // can reach them directly.
      chartStyle = new global::App.Views.PriceChart(appState);
      controlsByName[StringTable.eL()] = WrapCard(TrackVisual(chartStyle), null);
      candleSetting = new global::App.Views.MacroDashboard(appState);
      controlsByName[StringTable.el()] = WrapCard(TrackVisual(candleSetting), null);
      controlsByName[StringTable.eG()] = BuildLayout2();
      controlsByName[StringTable.eI()] = BuildWorkspace();
      controlsByName[StringTable.ei()] = BuildChartPage();
      controlsByName[StringTable.ek()] = BuildToolsPage();
      // All pages are children of the same Panel, so they overlap in a single area.
      foreach (var aw in controlsByName.Values)
        panel.Children.Add(aw);
      // The toolbar appears only without the sidebar theme, so at most one of sidebar and toolbar
      // is added.
      if (!global::Charting.Theme.UsesSidebar())
      {
        var ax = BuildToolbar2();
        DockPanel.SetDock(ax, Dock.Top);
        dockPanel.Children.Add(ax);
      }
      // Must stay the last child so LastChildFill gives the pages the remaining space.
      dockPanel.Children.Add(WrapPlain(panel));
      // Runs after the header and every page are created. Debug mode starts on the EE() page and
      // normal mode on the dH() page.
      SelectPage(Program.Debug ? StringTable.EE() : StringTable.dH());
      return dockPanel;
    }

    /// <summary>
    /// Four-column grid used as columns 0 to 3: logo and titles, navigation, status and locale,
    /// window buttons.
    /// </summary>
    private Control BuildHeader()
    {
      var handler = new TitleBarHandler();
      handler.Owner = this;
      var bc = new Grid {
        ColumnDefinitions = new ColumnDefinitions(StringTable.eM()),
        Height = 44.0,
        Background = global::Charting.Theme.HeaderBackground
      };
      handler.Host = bc;
      // Pointer presses anywhere on the header grid go to the handler.
      handler.Host.PointerPressed += handler.OnPointerPressed;
      var bd = new StackPanel {
        Orientation = Orientation.Horizontal,
        Margin = new(12.0, 0.0, 28.0, 0.0),
        Spacing = 9.0,
        VerticalAlignment = VerticalAlignment.Center
      };
      var be = bd.Children;
      // If the logo asset fails to open or decode, the exception is swallowed and the header is
      // built without an image.
      try
      {
        var bf = new Image {
          Width = 26.0,
          Height = 26.0,
          Source = new Bitmap(AssetLoader.Open(new(StringTable.em()), null)),
          IsHitTestVisible = false
        };
        be.Add(bf);
      }
      catch
      {
      }
      var bh = new StackPanel {
        Spacing = 0.0,
        VerticalAlignment = VerticalAlignment.Center
      };
      bh.Children.Add(new TextBlock {
        Text = StringTable.Dy(),
        FontWeight = FontWeight.Bold,
        FontSize = 13.0
      });
      var bl = new TextBlock();
      bl.Classes.Add(StringTable.R());
      bl.Text = StringTable.eN();
      bl.FontSize = 9.5;
      // Kept in a field so the caption text can be changed after construction.
      headerCaption = bl;
      bh.Children.Add(headerCaption);
      bd.Children.Add(bh);
      handler.Host.Children.Add(bd);
      var bm = new StackPanel {
        Orientation = Orientation.Horizontal,
        Spacing = 2.0,
        VerticalAlignment = VerticalAlignment.Bottom
      };
      // Same keys, in the same order, as the pages registered in BuildContentPanel.
      string[] navigationGroups = {
        StringTable.dH(),
        StringTable.EE(),
        StringTable.Ec(),
        StringTable.eL(),
        StringTable.el(),
        StringTable.eG(),
        StringTable.eI(),
        StringTable.ei(),
        StringTable.ek()
      };
      foreach (var at in navigationGroups)
      {
        // A separate command object per key captures that key, so each button's Click acts on its
        // own page.
        var command = new TitleBarCommand();
        command.Owner = handler;
        command.Command = at;
        // Two keys get a different label. The EE() key shows en(), and the Ec() key shows the EE()
        // string, so that string appears as the label of a different page. Every other button
        // shows its key as text.
        var displayLabel = command.Command switch
        {
          var s when s == StringTable.EE() => StringTable.en(),
          var s when s == StringTable.Ec() => StringTable.EE(),
          _ => command.Command
        };
        var aw = new Button {
          Content = displayLabel
        };
        aw.Classes.Add(StringTable.u());
        aw.Click += command.Execute;
        // Indexed by key, so a duplicate key would keep only the last button.
        buttonsByKey[command.Command] = aw;
        bm.Children.Add(aw);
      }
      Grid.SetColumn(bm, 1);
      handler.Host.Children.Add(bm);
      var bn = new StackPanel {
        Orientation = Orientation.Horizontal,
        Spacing = 10.0,
        Margin = new(0.0, 0.0, 14.0, 0.0),
        VerticalAlignment = VerticalAlignment.Center
      };
      // Starts with the muted brush; statusLabel starts with no text.
      statusDot = new Border {
        Width = 7.0,
        Height = 7.0,
        Background = global::Charting.Theme.MutedBrush,
        VerticalAlignment = VerticalAlignment.Center
      };
      var bv = new TextBlock();
      bv.Classes.Add(StringTable.R());
      bv.VerticalAlignment = VerticalAlignment.Center;
      statusLabel = bv;
      localeCombo = new ComboBox {
        MinWidth = 200.0,
        VerticalAlignment = VerticalAlignment.Center
      };
      // Locale changes are handled by the title-bar handler, not by this class.
      localeCombo.SelectionChanged += handler.OnSelectionChanged;
      bn.Children.Add(statusDot);
      bn.Children.Add(statusLabel);
      var bu = bn.Children;
      var bw = new TextBlock();
      bw.Classes.Add(StringTable.R());
      bw.Text = StringTable.eI();
      bw.VerticalAlignment = VerticalAlignment.Center;
      bu.Add(bw);
      bn.Children.Add(localeCombo);
      Grid.SetColumn(bn, 2);
      handler.Host.Children.Add(bn);
      // Assigned before the CreateTitleButton calls that follow.
      handler.ButtonPanel = new StackPanel {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Stretch
      };
      handler.CreateTitleButton(StringTable.eO(), StringTable.eo(), handler.Minimize, false);
      // Only the maximize button is kept, and window property changes are routed to the handler
      // alongside it.
      handler.MaximizeButton = handler.CreateTitleButton(StringTable.eP(), StringTable.ep(), handler.ToggleMaximize, false);
      PropertyChanged += handler.OnWindowStateChanged;
      // Close is passed with true as the last argument, unlike the minimize and maximize buttons.
      handler.CreateTitleButton(StringTable.eQ(), StringTable.CR(), Close, true);
      Grid.SetColumn(handler.ButtonPanel, 3);
      handler.Host.Children.Add(handler.ButtonPanel);
      // Wraps the grid with a one-pixel divider along its bottom edge only.
      return new Border {
        BorderBrush = global::Charting.Theme.DividerBrush,
        BorderThickness = new(0.0, 0.0, 0.0, 1.0),
        Child = handler.Host
      };
    }
}
