/*
 * Builds the workspace chrome from the settings' workspace list: a strip of workspace chips on top
 * and, below it, a tree of split panels whose leaves each hold a row of view tabs, a toolbar and
 * one chart. Every user action edits the WsLayout/WsNode model in place and then calls Save, which
 * persists the settings and, by default, calls Render. Render throws away the previous visual tree
 * and rebuilds it from the model, refilling the lists of live charts and refresh callbacks that
 * RefreshViews walks. The preview and maximized panels exist only in fields and are never saved. A
 * tab drag is carried in fields shared by the press, move and release handlers of the panel tab
 * chips.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using App.Resources;
using App.Views;
using Charting2;
using Flow.Terminal;
using TerminalView = Charting2.GexChart;

namespace Charting;

/// <summary>
/// The chrome around the terminal content: a file-tab strip of named
/// workspaces, followed by the panel tree. Double-click a workspace tab to
/// rename it, right-click it for its menu; panel tabs can be dragged between
/// panels. Storage and serialization are <see cref="WsLayout"/>'s; this is
/// the UI half.
/// </summary>
public sealed partial class WorkspacePanel : DockPanel
{
    /// <summary>
    /// Source of the settings, read on each access through the Settings property, and of the PnL
    /// object the chart toolbars drive.
    /// </summary>
    private readonly TradeManager manager;
    /// <summary>
    /// Holds one chip per workspace. Render clears it and refills it.
    /// </summary>
    private readonly StackPanel tabStrip;
    /// <summary>
    /// Its Child is replaced on each Render with the preview panel, the maximized panel or the
    /// active workspace's tree.
    /// </summary>
    private readonly Border contentHost;
    /// <summary>
    /// Refilled by BuildPanel during each Render, so it only holds the terminal views of the latest
    /// build.
    /// </summary>
    private readonly List<TerminalView> terminalViews = [];
    // Other chart kinds, repainted together with the terminal views.
    private readonly List<Control> otherCharts = [];
    // Toolbar refresh callbacks, run with every refresh.
    private readonly List<Action> refreshActions = [];
    // The maximized panel: when set, only that panel's leaf is shown,
    // filling the area, and the split tree is otherwise untouched.
    private WsNode? maximized;
    /// <summary>
    /// Once set, it stays in front across every Render until OpenWorkspaceForView clears it.
    /// </summary>
    private WsNode? preview;      // session-only: a single-view panel shown instead of the workspace
    /// <summary>
    /// Receives a newly picked underlying. This panel does not write Settings.LastUnderlying
    /// itself; SyncUnderlyingSelection brings the box back in line afterwards.
    /// </summary>
    private readonly Action<string> onUnderlyingChanged;
    private readonly ComboBox underlyingBox;
    /// <summary>
    /// Tab-drag state. A left press on a panel tab fills it, a move past the threshold sets
    /// isDragging, and release reads it and then clears it.
    /// </summary>
    private WsTab? dragTab;
    private WsNode? dragSource;
    private Point dragStart;
    private bool isDragging;
    /// <summary>
    /// The fallback brush and font are used when the theme is not in its default style.
    /// </summary>
    private static readonly IBrush FallbackBorderBrush = new SolidColorBrush(Color.Parse(StringTable.sa()));
    private static readonly FontFamily FallbackFont = new(StringTable.Cm());
    private static readonly JsonSerializerOptions ExportJsonOptions = new() { WriteIndented = true };

    private static IBrush PanelBorderBrush => global::Charting.Theme.IsDefaultStyle ? global::Charting.Theme.Line : FallbackBorderBrush;

    private static FontFamily ChromeFont => global::Charting.Theme.IsDefaultStyle ? global::Charting.Theme.CurrentFontFamily : FallbackFont;

    /// <summary>
    /// Fields that do not depend on Settings are built first; manager must be assigned before
    /// anything reads the Settings property.
    /// </summary>
    public WorkspacePanel(TradeManager manager, Action<string> onUnderlyingChanged)
    {
        tabStrip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        contentHost = new();
        underlyingBox = new()
        {
            FontSize = 10.5,
            MinHeight = 22,
            Height = 22,
            Padding = new(6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        this.manager = manager;
        this.onUnderlyingChanged = onUnderlyingChanged;
        // An empty list is seeded with the catalog layouts. Without this, the clamp below would be
        // asked for a range of 0 to -1, and Math.Clamp throws when max is less than min.
        if (Settings.Workspaces.Count == 0) Settings.Workspaces = LayoutCatalog.AllLayouts();
        foreach (WsLayout layout in Settings.Workspaces)  // views this build drops
            layout.Root?.DropUnknownViews();
        // Keeps a stored index usable. For example, an index of 5 with 3 workspaces becomes 2, and
        // -1 becomes 0.
        Settings.WorkspaceIndex = Math.Clamp(Settings.WorkspaceIndex, 0, Settings.Workspaces.Count - 1);

        // "+" opens the add-workspace menu.
        Border addButton = CreateChip(StringTable.Ha(), false);
        // Handled stops the press from bubbling to the chrome underneath.
        addButton.PointerPressed += (_, e) =>
        {
            BuildAddMenu().ShowAt(addButton);
            e.Handled = true;
        };

        // Resets every split of the active workspace to even halves.
        Border resetButton = CreateChip(StringTable.rW(), false);
        ToolTip.SetTip(resetButton, StringTable.rw());
        resetButton.PointerPressed += OnResetRatiosClick;

        // The underlying picker; a new choice is reported to the owner.
        underlyingBox.ItemsSource = Settings.OptionsUnderlyings;
        underlyingBox.SelectedItem = Settings.LastUnderlying;
        ToolTip.SetTip(underlyingBox, StringTable.rX());
        // Only a user choice that differs from LastUnderlying is reported; see
        // OnUnderlyingSelectionChanged.
        underlyingBox.SelectionChanged += OnUnderlyingSelectionChanged;

        StackPanel underlyingGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = StringTable.rx(), FontSize = 10.5, Foreground = global::Charting.Theme.Dim, VerticalAlignment = VerticalAlignment.Center },
                underlyingBox,
                resetButton
            }
        };

        DockPanel endPanel = new()
        {
            Height = 30,
            Margin = new Thickness(8, 0)
        };
        DockPanel.SetDock(underlyingGroup, Dock.Right);
        endPanel.Children.Add(underlyingGroup);
        endPanel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { tabStrip, addButton }
        });
        // In non-default style the strip gets an explicit background and a one-pixel bottom rule.
        // In default style it takes a style class and the shell padding as its margin.
        Border stripBorder =
            !global::Charting.Theme.IsDefaultStyle ?
                new Border
                {
                    Child = endPanel,
                    Background = global::Charting.Theme.Display,
                    BorderBrush = global::Charting.Theme.Line,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                } :
                new Border { Child = endPanel, Classes = { StringTable.ac() }, Margin = new(global::Charting.Theme.ShellPadding) };
        // The strip is docked to the top and added first, and contentHost is added last, so it is
        // the DockPanel's last child and fills the remaining space.
        DockPanel.SetDock(stripBorder, Dock.Top);
        Children.Add(stripBorder);
        contentHost.Padding = new(global::Charting.Theme.IsDefaultStyle ? 0 : 4);
        contentHost.Background = !global::Charting.Theme.IsDefaultStyle ? new SolidColorBrush(Color.Parse(StringTable.rY()))
            : Brushes.Transparent;
        Children.Add(contentHost);
        // Builds the first visual tree once all chrome is in place.
        Render();
    }

    private AppSettings Settings => manager.GetSettings();

    /// <summary>
    /// Valid only while WorkspaceIndex is inside the list. Every place that adds or removes a
    /// workspace resets or clamps the index.
    /// </summary>
    private WsLayout ActiveWorkspace => Settings.Workspaces[Settings.WorkspaceIndex];

    /// <summary>
    /// Setting SelectedItem raises SelectionChanged, but the handler ignores a value equal to
    /// LastUnderlying, so this does not echo back to the owner. Render then rebuilds the panels so
    /// that tabs without their own symbol follow the new underlying.
    /// </summary>
    public void SyncUnderlyingSelection()
    {
        if (!Equals(underlyingBox.SelectedItem, Settings.LastUnderlying)) underlyingBox.SelectedItem = Settings.LastUnderlying;
        Render();
    }

    /// <summary>
    /// Builds a one-tab panel for the view and shows it in place of the workspace. Because only
    /// Render runs, and Save does not, the preview is not persisted.
    /// </summary>
    public void ShowPreviewTab(string view)
    {
        preview = WsNode.Panel([WsTab.Of(view, StringTable.E(), StringTable.Rw())]);
        Render();
    }

    /// <summary>
    /// Repaints every chart that is actually on screen and runs the toolbar
    /// refresh callbacks. Hidden tabs (other workspaces, non-active tabs) are
    /// skipped and catch up when shown.
    /// </summary>
    public void RefreshViews()
    {
        // IsEffectivelyVisible is false for controls under a hidden parent, so only charts that
        // are on screen are invalidated.
        foreach (TerminalView view in this.terminalViews)
        {
            if (view.IsEffectivelyVisible) view.InvalidateVisual();
        }

        foreach (Control chart in this.otherCharts)
        {
            if (chart.IsEffectivelyVisible) chart.InvalidateVisual();
        }

        // These are the toolbar callbacks registered during the latest Render, such as the
        // window-list refresh of each symbol bar.
        foreach (Action refresh in this.refreshActions) refresh();
    }


    public void OpenWorkspaceForView(string view)
    {
        maximized = null;
        preview = null;
        // Puts the active workspace first. The key is 0 for the active workspace and 1 for the
        // rest, and OrderBy is stable, so with 3 workspaces and the active one at 2 the order is
        // 2, 0, 1.
        foreach (int index in Enumerable.Range(0, Settings.Workspaces.Count).OrderBy((int i) => i == Settings.WorkspaceIndex ? 0 : 1))
        {
            // Only leaf panels hold tabs. The first leaf with a tab of this view wins; its
            // workspace is selected and that tab is made active.
            foreach (WsNode node in Settings.Workspaces[index].Root.All().Where((WsNode n) => !n.IsSplit))
            {
                int tabIndex = node.Tabs.FindIndex((WsTab t) => t.View == view);
                if (tabIndex < 0)
                {
                    continue;
                }

                Settings.WorkspaceIndex = index;
                node.Active = tabIndex;
                Save();
                return;
            }
        }

        // No tab shows the view anywhere, so a new workspace is appended, holding a single panel
        // with that view, and it is selected.
        Settings.Workspaces.Add(new WsLayout { Name = LayoutCatalog.NormalizeView(view), Root = WsNode.Panel([WsTab.Of(view, StringTable.E(), StringTable.Rw())]) });
        Settings.WorkspaceIndex = Settings.Workspaces.Count - 1;
        Save();
    }

    /// <summary>
    /// The whole save path in one place: persist (WsLayout owns JSON + file)
    /// and repaint unless a caller wants a quick persist while rebuilding.
    /// </summary>
    private void Save(bool render = true)
    {
        // Any exception from writing the settings is swallowed, so the on-screen state and the
        // stored state can diverge. render is false when the splitter has just finished a drag,
        // because the grid already shows the new sizes and rebuilding it would add nothing.
        try
        {
            Settings.Save();
        }
        catch
        {
            // Persistence failure must never take the app down.
        }

        if (render) Render();
    }

    private void Render()
    {
        // BuildPanel appends to these lists, so they are emptied before the rebuild. Otherwise
        // charts from discarded trees would keep being repainted and refreshed.
        terminalViews.Clear();
        otherCharts.Clear();
        refreshActions.Clear();
        tabStrip.Children.Clear();
        for (int i = 0; i < Settings.Workspaces.Count; i++)
        {
            // The loop variable is copied because a C# for-loop shares i across iterations.
            // Closures capturing i would all see the final count.
            int index = i;
            string name = Settings.Workspaces[i].Name;
            string title;
            if (!global::Charting.Theme.IsDefaultStyle)
            {
                // In non-default style the title is the 1-based position, a separator and the
                // name; the second workspace shows "2", the separator, then its name.
                title = string.Concat(
                    (i + 1).ToString(CultureInfo.CurrentCulture), StringTable.Jv(),
                    name);
            }
            else if (name.Length <= 0)
            {
                // An empty name is kept as is, because name[0] would throw on it.
                title = name;
            }
            else
            {
                // In default style only the first letter is upper-cased, so "flow" becomes "Flow".
                title = char.ToUpperInvariant(name[0]) + name.Substring(1, name.Length - 1);
            }

            Border chip = CreateChip(title, index == Settings.WorkspaceIndex);
            // A right press opens the workspace menu, a second click of a double-click starts a
            // rename, and any other press selects the workspace. Selecting clears maximized,
            // because the maximized node belongs to the previous workspace's tree.
            chip.PointerPressed += (_, e) =>
            {
                PointerPointProperties properties = e.GetCurrentPoint(chip).Properties;
                if (properties.IsRightButtonPressed)
                {
                    BuildWorkspaceMenu(index).ShowAt(chip);
                    e.Handled = true;
                }
                else if (e.ClickCount == 2)
                {
                    PromptRename(chip, Settings.Workspaces[index].Name, delegate (string newName)
                    {
                        Settings.Workspaces[index].Name = newName;
                        Save();
                    });
                    e.Handled = true;
                }
                else
                {
                    if (Settings.WorkspaceIndex != index)
                    {
                        Settings.WorkspaceIndex = index;
                        maximized = null;
                        Save();
                    }
                    e.Handled = true;
                }
            };
            ToolTip.SetTip(chip, StringTable.ry());
            tabStrip.Children.Add(chip);
        }

        // A maximized node that is no longer in the active tree, for example after a close or a
        // preset replacement, is dropped so the full tree is shown.
        if (maximized != null && !ActiveWorkspace.Root.All().Contains(maximized))
        {
            maximized = null;
        }

        // Precedence: the preview first, then the maximized leaf, then the whole split tree of the
        // active workspace.
        contentHost.Child = preview != null
            ? BuildPanel(preview)
            : maximized != null
                ? BuildPanel(maximized)
                : BuildNode(ActiveWorkspace.Root);
    }

    private Control BuildNode(WsNode node)
    {
        // A node marked as a split but missing either child is drawn as a plain panel instead of
        // failing.
        if (!node.IsSplit || node.Left == null || node.Right == null)
        {
            return BuildPanel(node);
        }

        Grid g = new();
        // Keeps both sides visible. A stored ratio of 0.02 is drawn as 0.08 star against 0.92
        // star, although node.Ratio itself is not changed.
        double ratio = Math.Clamp(node.Ratio, 0.08, 0.92);
        Control first = BuildNode(node.Left);
        Control second = BuildNode(node.Right);
        GridSplitter splitter = new GridSplitter
        {
            Background = Brushes.Transparent,
            ResizeDirection = node.Stacked
                                  ? GridResizeDirection.Rows
                                  : GridResizeDirection.Columns
        };
        if (node.Stacked)
        {
            // Three tracks: the first child in star track 0, a 4-pixel splitter track, and the
            // second child in star track 2. The first child keeps the default row and column of 0,
            // so it needs no SetRow or SetColumn.
            g.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(ratio, GridUnitType.Star),
                new RowDefinition(4, GridUnitType.Pixel),
                new RowDefinition(1 - ratio, GridUnitType.Star)
            };
            Grid.SetRow(splitter, 1);
            Grid.SetRow(second, 2);
        }
        else
        {
            g.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(ratio, GridUnitType.Star),
                new ColumnDefinition(4, GridUnitType.Pixel),
                new ColumnDefinition(1 - ratio, GridUnitType.Star)
            };
            Grid.SetColumn(splitter, 1);
            Grid.SetColumn(second, 2);
        }

        splitter.DragCompleted += (_, _) =>
        {
            // The ratio is rebuilt from the sizes actually laid out. Tracks of 300 and 700 pixels
            // give 300 / 1000 = 0.3.
            double firstSize = node.Stacked
                            ? g.RowDefinitions[0].ActualHeight
                            : g.ColumnDefinitions[0].ActualWidth;
            double secondSize = node.Stacked
                            ? g.RowDefinitions[2].ActualHeight
                            : g.ColumnDefinitions[2].ActualWidth;
            // A grid with no size yet would divide by zero, so the ratio is left unchanged.
            if (firstSize + secondSize > 0)
            {
                node.Ratio = firstSize / (firstSize + secondSize);
                Save(false);
            }
        };
        g.Children.Add(first);
        g.Children.Add(splitter);
        g.Children.Add(second);
        return g;
    }

    private Control BuildPanel(WsNode node)
    {
        // A leaf with no tabs gets a default tab, so the Active clamp and the indexing below have
        // at least one element.
        if (node.Tabs.Count == 0)
        {
            node.Tabs.Add(WsTab.Of(StringTable.RW(), StringTable.E(), StringTable.Rw()));
        }

        node.Active = Math.Clamp(node.Active, 0, node.Tabs.Count - 1);
        WsTab activeTab = node.Tabs[node.Active];
        Control content;
        TerminalView? terminal = null;
        // The view's own target: the per-tab symbol first, else the
        // last chosen underlying.
        string
            symbol = activeTab.Symbol.Length > 0 ? activeTab.Symbol : Settings.LastUnderlying;
        // Views listed in ViewTitles are chart views. The special kind gets a PriceChart2; any
        // other kind becomes the MarketChart's timeframe. All remaining views are terminal views.
        if (LayoutCatalog.ViewTitles.TryGetValue(activeTab.View, out string? chartKind))
        {
            // The PnL's symbol is set before the chart is built, so the chart and its symbol bar
            // work on this panel's symbol.
            manager.GetPnl().SetSymbol(symbol);
            if (chartKind == StringTable.dr())
            {
                PriceChart2 priceChart = new PriceChart2(manager);
                priceChart.Caption = symbol;
                content = priceChart;
            }
            else
            {
                MarketChart marketChart = new MarketChart(manager);
                marketChart.Symbol = symbol;
                marketChart.Timeframe = chartKind;
                content = marketChart;
            }

            otherCharts.Add(content);
        }
        else
        {
            // Terminal views take every tab setting through ApplyTab and are repainted by
            // RefreshViews.
            terminal = new(manager);
            ApplyTab(terminal, activeTab);
            terminalViews.Add(terminal);
            content = terminal;
        }

        StackPanel tabRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1
        };
        for (int i = 0; i < node.Tabs.Count; i++)
        {
            // Copied for the closures below, for the same shared-loop-variable reason as in
            // Render.
            int tabIndex = i;
            WsTab tab = node.Tabs[i];
            // The tab of the rl() view never shows a symbol. Other tabs append a separator and
            // their symbol when they have one.
            string
                suffix = tab.View ==
                     StringTable.rl()
                         ? StringTable.E()
                         : tab.Symbol.Length > 0
                             ? StringTable.hp() + tab.Symbol
                             : StringTable.E();
            Border border = CreateChip(
                (global::Charting.Theme.IsDefaultStyle
                    ? LayoutCatalog.ResolveViewName(tab.View)
                    : StringTable.rZ() + LayoutCatalog.NormalizeView(tab.View)) + suffix,
                tabIndex == node.Active, true, onClose: () =>
            {
                // Closing a tab keeps Active in range. With 3 tabs and the last active, closing it
                // leaves 2 tabs and Active = min(2, 1) = 1. Closing the only tab closes the whole
                // panel, and ClosePanel saves.
                node.Tabs.RemoveAt(tabIndex);
                if (node.Tabs.Count == 0)
                {
                    ClosePanel(node);
                }
                else
                {
                    node.Active = Math.Min(node.Active, node.Tabs.Count - 1);
                    Save();
                }
            });
            border.PointerPressed += (_, ey) =>
            {
                // Only a left press starts a possible drag. Capturing the pointer routes the
                // following move and release events to this chip even after the pointer leaves it.
                if (!ey.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
                this.dragTab = tab;
                this.dragSource = node;
                this.dragStart = ey.GetPosition(this);
                this.isDragging = false;
                ey.Pointer.Capture(border);
                ey.Handled = true;
            };
            border.PointerMoved += OnTabPointerMoved;
            border.PointerReleased += (_, pe) =>
            {
                // The drag state is read into locals and cleared before anything else runs, so the
                // Save and Render below cannot see a half-finished drag.
                pe.Pointer.Capture(null);
                Cursor = Cursor.Default;
                WsTab? movedTab = this.dragTab;
                WsNode? source = this.dragSource;
                bool wasDragging = this.isDragging;
                this.dragTab = null;
                this.dragSource = null;
                this.isDragging = false;
                if (movedTab == null || source == null) return;
                // A press and release without passing the move threshold counts as a click and
                // just activates this tab.
                if (!wasDragging)
                {
                    if (source.Active != tabIndex)
                    {
                        source.Active = tabIndex;
                        Save();
                    }
                    return;
                }

                // A drop outside any leaf, or back onto its own panel, leaves the layout
                // unchanged.
                WsNode? target = this.FindPanelAt(pe.GetPosition(this));
                if (target == null || target == source) return;
                // Removal is by reference, so the exact tab object moves to the target and becomes
                // the target's active tab.
                source.Tabs.Remove(movedTab);
                target.Tabs.Add(movedTab);
                target.Active = target.Tabs.Count - 1;
                if (source.Tabs.Count == 0)
                {
                    // An emptied source panel is closed without saving, so the move and the close
                    // are written together by the single Save that follows.
                    ClosePanel(source, false);
                }
                else
                {
                    source.Active = Math.Min(source.Active, source.Tabs.Count - 1);
                }

                Save();
            };
            tabRow.Children.Add(border);
        }

        Border addTabButton = CreateChip(StringTable.Ha(), false);
        ToolTip.SetTip(addTabButton, StringTable.rz());
        addTabButton.PointerPressed += (_, cg) =>
        {
            // The new tab copies the active tab's symbol. Two particular views get a fixed window
            // value; all others inherit the active tab's window.
            BuildViewMenu(delegate (string view)
            {
                WsTab added = new() { View = view, Symbol = activeTab.Symbol };
                added.Window = view == StringTable.rn() || view == StringTable.Rz() ? StringTable.gm() : activeTab.Window;
                node.Tabs.Add(added);
                node.Active = node.Tabs.Count - 1;
                Save();
            }).ShowAt(addTabButton);
            cg.Handled = true;
        };
        tabRow.Children.Add(addTabButton);
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1
        };
        actions.Children.Add(
            CreateIconButton(StringTable.fA(), StringTable.SA(), delegate { Split(node, false); }));
        actions.Children.Add(
            CreateIconButton(StringTable.fb(), StringTable.Sa(), delegate { Split(node, true); }));
        actions.Children.Add(
            CreateIconButton(
                maximized == node ? StringTable.SB() : StringTable.fq(),
                maximized == node ? StringTable.SC() : StringTable.Sb(), delegate
                {
                    // Maximizing is a toggle that only calls Render, so it is not persisted.
                    maximized = maximized == node ? null : node;
                    Render();
                }));
        actions.Children.Add(
            CreateIconButton(StringTable.eQ(), StringTable.Sc(), delegate { ClosePanel(node); }));
        DockPanel head = new()
        {
            Height = 26
        };
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);
        head.Children.Add(new ScrollViewer
        {
            Content = tabRow,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility
                                                .Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        });
        // Terminal views get the terminal bar; chart views get the symbol bar built around their
        // chart control.
        Control toolbar =
            terminal != null ? BuildTerminalBar(node, activeTab, terminal) : BuildSymbolBar(activeTab, content, symbol);
        Control headStack = new StackPanel
        {
            Children =
            {
                head,
                toolbar,
            }
        };
        Border headBorder = new Border
        {
            Child = headStack,
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(global::Charting.Theme.IsDefaultStyle ? 6 : 4, global::Charting.Theme.IsDefaultStyle ? 2 : 0)
        };
        DockPanel body = new DockPanel();
        DockPanel.SetDock(headBorder, Dock.Top);
        body.Children.Add(headBorder);
        body.Children.Add(content);
        // Tag holds the leaf node so that FindPanelAt can map a drop point back to its panel.
        Border panelBorder = new()
        {
            Child = body,
            Tag = node,
            Background = TerminalView.GetPanelBackground(),
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(!global::Charting.Theme.IsDefaultStyle ? 1 : 0),
            CornerRadius = new(global::Charting.Theme.ChromeRadius()),
            ClipToBounds = true,
            Margin = new(global::Charting.Theme.ShellPadding),
        };
        return panelBorder;
    }

    // Starts the drag once the pointer has travelled far enough from the press.
    private void OnTabPointerMoved(object? sender, PointerEventArgs e)
    {
        if (dragTab == null) return;
        Point position = e.GetPosition(this);
        // The threshold uses the sum of the horizontal and vertical distances. Moving 6 pixels
        // right and 5 down gives 11, which is over 10, so the drag starts.
        if (!isDragging && Math.Abs(position.X - dragStart.X) + Math.Abs(position.Y - dragStart.Y) > 10)
        {
            isDragging = true;
            Cursor = new Cursor(StandardCursorType.DragMove);
        }
    }


    // Hands every setting of the tab to the terminal view and repaints it.
    private static void ApplyTab(TerminalView chart, WsTab tab)
    {
        // Each tab setting is applied before Reload, so the reload sees the complete
        // configuration.
        chart.ApplyTabView(tab.View);
        chart.ApplyTabSymbol(tab.Symbol);
        chart.ApplyTabWindow(tab.Window);
        chart.ApplyTabVertical(tab.Vertical);
        chart.ApplyTabFieldZ(tab.FieldZ);
        chart.ApplyTabFieldY(tab.FieldY);
        chart.ApplyTabMoneyness(tab.Moneyness);
        chart.ApplyTabLegs(tab.Legs);
        chart.ApplyTabHeatMetric(tab.HeatMetric);
        chart.ApplyTabSymbols(tab.Symbols);
        chart.Reload();
    }

    // The panel symbol bar: the symbol picker, the window picker and the
    // reset and reload buttons.
    private Control BuildSymbolBar(WsTab tab, Control chart, string symbol)
    {
        StackPanel g = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Height = 26,
        };
        // The list pairs a label with the value stored in the tab. The first entry's label embeds
        // LastUnderlying and stores StringTable.E(); the configured underlyings follow, each with
        // its label equal to its value.
        List<(string, string)> symbols = new()
        {
            (string.Concat(StringTable.SD(), Settings.LastUnderlying, StringTable.NX()),
             StringTable.E())
        };
        symbols.AddRange(
            Settings.OptionsUnderlyings.Select((string s) => (s, s)));
        // A tab symbol that is not in the configured list is appended so that the current
        // selection can still be shown.
        if (tab.Symbol.Length > 0 && !Settings.OptionsUnderlyings.Contains(tab.Symbol))
            symbols.Add((tab.Symbol, tab.Symbol));
        // FindIndex returns -1 when no entry matches, and Math.Max turns that into the first
        // entry. The selection handler is attached after this initializer, so the initial
        // selection does not trigger a save.
        ComboBox comboBox = new()
        {
            ItemsSource = symbols.Select(((string, string) s) => s.Item1).ToList(),
            FontSize = 10.0,
            FontFamily = ChromeFont,
            MinHeight = 22.0,
            Height = 22.0,
            Padding = new Avalonia.Thickness(6.0, 0.0),
            SelectedIndex = Math.Max(0,
                symbols.FindIndex(((string _, string Item2) i) =>
                                 i.Item2 == tab.Symbol)),
            VerticalAlignment = VerticalAlignment.Center
        };
        ComboBox combo = comboBox;
        ToolTip.SetTip(combo, StringTable.Sd());
        combo.SelectionChanged += (_, e_) =>
        {
            if (combo.SelectedIndex >= 0)
            {
                // Storing the new symbol and saving rebuilds the panel, which creates a new symbol
                // bar for the new symbol.
                tab.Symbol = symbols[combo.SelectedIndex].Item2;
                Save();
            }
        };
        g.Children.Add(combo);
        comboBox = new()
        {
            FontSize = 10.0,
            FontFamily = ChromeFont,
            MinHeight = 22.0,
            Height = 22.0,
            MinWidth = 110.0,
            Padding = new Avalonia.Thickness(6.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ComboBox combo1 = comboBox;
        ToolTip.SetTip(combo1, StringTable.SE());
        // isUpdatingTabsList marks changes the code makes itself, so the handler below does not
        // treat them as a user pick. lastSignature lets a refresh with an unchanged list skip the
        // work.
        bool isUpdatingTabsList = false;
        string lastSignature = StringTable.E();
        void RepopulateTabsMenu()
        {
            // The signature joins the window list and the expiry of the editing entry. The list is
            // not replaced when nothing changed, or while the drop-down is open, so the user's
            // open list does not shift.
            var (editing, tabs, _, _) =
                manager.GetPnl().a(symbol);
            string signature =
                string.Join(StringTable.cK(), tabs) + StringTable.ji() +
                editing?.Expiry;
            if (signature == lastSignature || combo1.IsDropDownOpen) return;
            lastSignature = signature;
            isUpdatingTabsList = true;
            combo1.ItemsSource = tabs;
            combo1.SelectedItem = editing?.Expiry ?? tabs.FirstOrDefault();
            isUpdatingTabsList = false;
        }

        RepopulateTabsMenu();
        // Registered as a refresh action, so each RefreshViews re-checks the window list against
        // the latest PnL data.
        refreshActions.Add(RepopulateTabsMenu);
        combo1.SelectionChanged += (_, e_) =>
        {
            if (isUpdatingTabsList) return;
            if (combo1.SelectedItem is not string window) return;
            // A window pick goes to the PnL and repaints this chart only. The tab is not changed
            // and nothing is saved.
            manager.GetPnl().SetSymbolAndWindow(symbol, window);
            chart.InvalidateVisual();
        };
        g.Children.Add(combo1);
        Border border1 = CreateChip(StringTable.Se(), false);
        ToolTip.SetTip(border1, StringTable.SF());
        border1.VerticalAlignment = VerticalAlignment.Center;
        // Only the reset method of whichever chart type is present runs; the other cast gives null
        // and is skipped.
        border1.PointerPressed += (_, e_) =>
        {
            (chart as PriceChart2)?.ResetView();
            (chart as MarketChart)?.Reset();
            e_.Handled = true;
        };
        g.Children.Add(border1);
        Border border2 = CreateChip(StringTable.Sf(), false);
        ToolTip.SetTip(border2, StringTable.SG());
        border2.VerticalAlignment = VerticalAlignment.Center;
        border2.PointerPressed += (_, e_) =>
        {
            // After the reload the list is rebuilt at once instead of waiting for the next
            // RefreshViews.
            manager.GetPnl().ReloadNow();
            RepopulateTabsMenu();
            e_.Handled = true;
        };
        g.Children.Add(border2);
        return g;
    }

    // Which leaf (restricted to real, non-split tabs) sits under the pointer.
    private WsNode? FindPanelAt(Avalonia.Point point)
    {
        // The hit test returns the topmost element at the point. The walk climbs visual parents
        // until it meets a panel border tagged with a leaf, or runs out of parents and returns
        // null.
        Visual? visual = this.InputHitTest(point) as Visual;
        while (visual != null)
        {
            if (visual is Border border && border.Tag is WsNode leaf && !leaf.IsSplit)
                return leaf;
            visual = visual.GetVisualParent();
        }

        return null;
    }

    // Splits the panel in two: the existing tabs stay on one side, the new
    // side opens the default view on the same symbol and window; "stacked"
    // puts the panels top over bottom.
    private void Split(WsNode node, bool stacked)
    {
        // The tab the new side copies its symbol and window from. An empty panel falls back to a
        // default tab.
        WsTab current = node.Tabs.Count > 0 ? node.Tabs[node.Active] : WsTab.Of(StringTable.RW(), StringTable.E(), StringTable.Rw());
        // The node is rewritten in place through CopyFrom, so any parent keeps pointing at the
        // same object, and the old leaf content moves into the new child. A panel with tabs A and
        // B, B active, becomes a 0.5 split with {A, B} on one side and a default view on B's
        // symbol and window on the other.
        WsNode kept = new()
        {
            Tabs = node.Tabs,
            Active = node.Active
        };
        WsNode added = WsNode.Panel([new WsTab { View = StringTable.RW(), Symbol = current.Symbol, Window = current.Window }]);
        node.CopyFrom(new()
        {
            IsSplit = true,
            Stacked = stacked,
            Ratio = 0.5,
            Left = kept,
            Right = added
        });
        // The node is now a split rather than a leaf, so it can no longer be the maximized panel.
        if (maximized == node) maximized = null;
        Save();
    }

    // Closes the panel: the sibling (with its whole subtree) replaces this
    // node, so the parent's split direction goes with its other side;
    // closing the last panel resets to the default single one.
    private void ClosePanel(WsNode node, bool save = true)
    {
        // The parent is searched in the active workspace's tree only. With no parent the node is
        // the root, and it is reset to one default panel.
        WsNode? parent = ActiveWorkspace.Root.ParentOf(node);
        if (parent == null)
        {
            node.CopyFrom(WsNode.Panel([WsTab.Of(StringTable.RW(), StringTable.E(), StringTable.Rw())]));
        }
        else
        {
            // The parent takes over the sibling's content through CopyFrom, so the grandparent
            // keeps its reference and the whole sibling subtree moves up one level.
            WsNode sibling = parent.Left == node ? parent.Right! : parent.Left!;
            parent.CopyFrom(sibling);
        }

        if (maximized == node) maximized = null;
        if (save) Save();
    }

    // The view menu, grouped as the layout catalog lists the views.
    private MenuFlyout BuildViewMenu(Action<string> onPicked)
    {
        // Builds a two-level menu of catalog groups and their views. Headers show the normalized
        // name, and the callback receives the raw view id.
        MenuFlyout flyout = new();
        foreach ((string, string[]) tuple in LayoutCatalog.ViewGroups)
        {
            string group = tuple.Item1;
            string[] views = tuple.Item2;
            MenuItem groupItem = new() { Header = group };
            foreach (string view in views)
            {
                MenuItem menu = new() { Header = LayoutCatalog.NormalizeView(view) };
                menu.Click += (_, _) => onPicked(view);
                groupItem.Items.Add(menu);
            }

            flyout.Items.Add(groupItem);
        }

        return flyout;
    }

    private MenuFlyout BuildAddMenu()
    {
        MenuFlyout flyout = new();
        // Three entries: a blank workspace, a submenu of presets, and import from a file.
        flyout.Items.Add(CreateMenuItem(
                         StringTable.Sw(),
                         AddBlankWorkspace));
        MenuItem menu = new() { Header = StringTable.SX() };
        // Each preset click calls its factory again, so every added workspace gets the layout that
        // call returns.
        foreach ((string name, Func<WsLayout> factory) in LayoutCatalog.LayoutFactories)
            menu.Items.Add(CreateMenuItem(
                               name,
                               delegate { AddWorkspace(factory()); }));

        flyout.Items.Add(menu);
        flyout.Items.Add(CreateMenuItem(
                         StringTable.Sx(),
                         ImportWorkspace));
        return flyout;
    }

    // Duplicate / Export / Replace-with-preset / Remove for workspace `index`.
    private MenuFlyout BuildWorkspaceMenu(int index)
    {
        // The menu is rebuilt on each right press, so the index captured here matches the chip
        // that was pressed.
        MenuFlyout flyout = new();
        flyout.Items.Add(CreateCommandItem(
                         StringTable.SY(),
                         delegate
                         {
                             // Serializing and deserializing produces a separate copy of the
                             // workspace, whose nodes and tabs are not the original's objects. It
                             // is inserted right after the original and selected.
                             WsLayout ws = JsonSerializer.Deserialize<WsLayout>(
                                                 JsonSerializer.Serialize(Settings.Workspaces[index],
                                                     (JsonSerializerOptions?)null),
                                                 (JsonSerializerOptions?)null)!;
                             ws.Name += StringTable.aCQ();
                             Settings.Workspaces.Insert(index + 1, ws);
                             Settings.WorkspaceIndex = index + 1;
                             Save();
                         }));
        flyout.Items.Add(CreateCommandItem(
                         StringTable.Sy(),
                         async delegate
                         {
                             TopLevel? topLevel = TopLevel.GetTopLevel(this);
                             if (topLevel == null) return;
                             // The picker returns null when cancelled. Errors from opening or
                             // writing the file are swallowed.
                             IStorageFile? file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                             {
                                 Title = StringTable.aor(),
                                 SuggestedFileName = string.Concat(StringTable.aoS(), Settings.Workspaces[index].Name, StringTable.aos()),
                                 DefaultExtension = StringTable.aoT()
                             });
                             if (file == null) return;
                             try
                             {
                                 await using Stream stream = await file.OpenWriteAsync();
                                 await JsonSerializer.SerializeAsync(stream, Settings.Workspaces[index], ExportJsonOptions);
                             }
                             catch
                             {
                             }
                         }));
        flyout.Items.Add(CreateCommandItem(
            StringTable.SZ(), delegate
        {
            // The preset is looked up by the workspace's name. With no match, FirstOrDefault on
            // the value tuple returns default, whose Item2 is null, so the workspace becomes an
            // empty layout that keeps its name.
            Func<WsLayout>? template = LayoutCatalog.LayoutFactories
                .FirstOrDefault(((string, Func<WsLayout>) t) => t.Item1 == Settings.Workspaces[index].Name).Item2;
            Settings.Workspaces[index] = template == null
                                     ? new()
                                     {
                                         Name = Settings
                                               .Workspaces[index].Name
                                     }
                                     : template();
            maximized = null;
            Save();
        }));
        // Removal is offered only while there is more than one workspace, so the list does not
        // empty and the clamp's upper bound stays at 0 or above.
        if (Settings.Workspaces.Count > 1)
            flyout.Items.Add(CreateCommandItem(
                                               StringTable.Sz(),
                                               delegate
                                               {
                                                   Settings.Workspaces.RemoveAt(index);
                                                   // Removing at or before the active index shifts it
                                                   // down by one. With active 2, removing 1 gives 1,
                                                   // and removing 2 also gives 1. With active 0 and 0
                                                   // removed, the result is -1, which the clamp turns
                                                   // into 0.
                                                   Settings.WorkspaceIndex = Math.Clamp(
                                                       Settings.WorkspaceIndex >= index
                                                           ? Settings.WorkspaceIndex - 1
                                                           : Settings.WorkspaceIndex, 0, Settings.Workspaces.Count - 1);
                                                   maximized = null;
                                                   Save();
                                               }));

        return flyout;
    }

    // The in-app rename prompt: a small flyout around a TextBox with the
    // current text selected, committing on Enter and closing on Escape.
    private static void PromptRename(Control target, string current, Action<string> onSubmit)
    {
        TextBox textBox = new() { Text = current, Width = 180 };
        Flyout flyout = new() { Content = textBox };
        textBox.KeyDown += (_, be) =>
        {
            // Enter with blank text is ignored and leaves the flyout open. Otherwise the trimmed
            // text is submitted after the flyout closes.
            if (be.Key == Key.Enter && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                flyout.Hide();
                onSubmit(textBox.Text.Trim());
            }

            if (be.Key == Key.Escape) flyout.Hide();
        };
        flyout.ShowAt(target);
        // Focus and select-all wait until the text box is attached to the visual tree.
        textBox.AttachedToVisualTree += (_, _) =>
        {
            textBox.Focus();
            textBox.SelectAll();
        };
    }

    // The shared chip behind every strip and panel tab: a dim label, the
    // active one highlighted, an optional close glyph, a hover tint.
    private static Border CreateChip(string text, bool isActive, bool closable = false, Action? onClose = null)
    {
        // An active chip gets the brighter text colour and a semi-bold weight. In non-default
        // style it also gets a one-pixel accent underline.
        TextBlock label = new()
        {
            Text = text,
            FontSize = global::Charting.Theme.IsDefaultStyle ? 11 : 10,
            FontFamily = ChromeFont,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = isActive ? global::Charting.Theme.Text : global::Charting.Theme.Dim,
            FontWeight = isActive ? FontWeight.SemiBold : FontWeight.Normal
        };
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { label }
        };
        if (closable)
        {
            TextBlock closeGlyph = new()
            {
                Text = StringTable.sA(),
                FontSize = 11,
                Foreground = global::Charting.Theme.Dim,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Marking the press as handled keeps it from bubbling to the chip, so closing a tab
            // does not also select it or start a drag.
            closeGlyph.PointerPressed += (_, e) =>
            {
                onClose?.Invoke();
                e.Handled = true;
            };
            content.Children.Add(closeGlyph);
        }

        Border chip = new()
        {
            Child = content,
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(global::Charting.Theme.IsModern() ? 4 : 0),
            Background = isActive ? (global::Charting.Theme.IsDefaultStyle ? global::Charting.Theme.Selected : global::Charting.Theme.Alpha(global::Charting.Theme.TextColor, 0.08)) : Brushes.Transparent,
            BorderBrush = !isActive || global::Charting.Theme.IsDefaultStyle ? Brushes.Transparent : global::Charting.Theme.Accent,
            BorderThickness = new Thickness(0, 0, 0, !isActive || global::Charting.Theme.IsDefaultStyle ? 0 : 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hover tint applies to inactive chips only, so it does not overwrite the highlight of
        // the active chip.
        chip.PointerEntered += (_, _) =>
        {
            if (!isActive) chip.Background = global::Charting.Theme.Alpha(global::Charting.Theme.TextColor, 0.05);
        };
        chip.PointerExited += (_, _) =>
        {
            if (!isActive) chip.Background = Brushes.Transparent;
        };
        return chip;
    }

    private void OnResetRatiosClick(object? sender, PointerPressedEventArgs e)
    {
        // Sets the ratio on every node of the active tree, leaves included, and saves and rebuilds
        // so all splits show even halves.
        foreach (WsNode node in ActiveWorkspace.Root.All())
        {
            node.Ratio = 0.5;
        }

        Save();
        e.Handled = true;
    }

    private void OnUnderlyingSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Null or non-string selections, and re-selection of the current underlying, are not
        // reported.
        if (underlyingBox.SelectedItem is string underlying && underlying != Settings.LastUnderlying)
        {
            onUnderlyingChanged(underlying);
        }
    }

    // A chip with a tooltip that runs an action when pressed.
    internal static Border CreateIconButton(string text, string tip, Action action)
    {
        // Shares the chip look. The press is marked as handled so the panel underneath does not
        // react to it.
        Border h = CreateChip(text, false);
        ToolTip.SetTip(h, tip);
        h.PointerPressed += (_, e) =>
        {
            action();
            e.Handled = true;
        };
        return h;
    }

    // A context-menu item that runs an action when clicked.
    internal static MenuItem CreateMenuItem(string header, Action action)
    {
        // Runs the action on click, with no arguments and no return value used.
        MenuItem item = new() { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    // Appends a workspace and selects it.
    private void AddWorkspace(WsLayout layout)
    {
        // Views are pruned as at startup, then the layout is appended and selected. maximized is
        // cleared because it belongs to the previous tree.
        layout.Root?.DropUnknownViews();
        Settings.Workspaces.Add(layout);
        Settings.WorkspaceIndex = Settings.Workspaces.Count - 1;
        maximized = null;
        Save();
    }

    // A blank workspace, numbered after the existing ones.
    private void AddBlankWorkspace()
    {
        WsLayout ws = new();
        // Numbered after the count. With 3 existing workspaces, the name ends in "4".
        ws.Name = StringTable.sB() + (Settings.Workspaces.Count + 1).ToString(CultureInfo.CurrentCulture);
        AddWorkspace(ws);
    }

    // Reads a workspace exported as JSON and appends it.
    private async void ImportWorkspace()
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        // With no top level, or an empty pick, nothing happens. Read and parse exceptions are
        // swallowed, so a bad file adds nothing.
        IReadOnlyList<IStorageFile> files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = StringTable.adk(),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(StringTable.adL()) { Patterns = new[] { StringTable.adl() } } }
        });
        if (files.Count == 0) return;
        try
        {
            await using Stream stream = await files[0].OpenReadAsync();
            WsLayout? layout = await JsonSerializer.DeserializeAsync<WsLayout>(stream, (JsonSerializerOptions?)null);
            // A layout without a Root is skipped. A blank name is replaced with a fixed name
            // before the layout is added.
            if (layout?.Root != null)
            {
                layout.Name = string.IsNullOrWhiteSpace(layout.Name) ? StringTable.adM() : layout.Name;
                AddWorkspace(layout);
            }
        }
        catch
        {
        }
    }

    internal static MenuItem CreateCommandItem(string header, Action action)
    {
        // Builds the menu item the same way as CreateMenuItem.
        MenuItem item = new() { Header = header };
        item.Click += (_, _) => action();
        return item;
    }
}
