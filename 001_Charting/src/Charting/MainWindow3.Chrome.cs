/*
 * Builds the main window's chrome in code: a sectioned settings-style page with side navigation
 * and a footer, optional card wrappers, an icon sidebar, a top header bar and the minimize,
 * maximize and close buttons. The builders create controls directly and store a few of them in
 * fields such as headerCaption, statusDot, statusLabel, contentPanel, localeCombo and
 * headerSearchButton, so other methods can update them later. Selection state in BuildPage lives
 * in locals captured by its nested SelectIndex function. Window-state changes reach the maximize
 * button through a PropertyChanged handler that BuildFooter subscribes.
 */
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Each page tuple holds the section name, the title shown on its button and in the header, the
    /// detail line, and the control shown when the page is picked. Navigation groups pages by the
    /// order of sectionNames, so a page whose section is not listed there gets no button but can
    /// still be chosen as the initial page.
    /// </summary>
    private Control BuildPage(List<(string, string, string, Control)> pages, Control footer, string versionText)
    {
        var contentHost = new ContentControl();
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 16) };
        var titleText = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        var detailText = new TextBlock();
        detailText.Classes.Add(StringTable.R());
        detailText.FontSize = 12;
        detailText.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(titleText);
        header.Children.Add(detailText);
        // Pairs each nav button with its index in pages, so SelectIndex can set the "active" class
        // on exactly the matching button.
        var tabButtons = new List<(Button, int)>();

        var nav = new StackPanel { Spacing = 2, Margin = new Thickness(10, 14, 10, 14) };
        foreach (string section in sectionNames)
        {
            // Keeps each page's original index, because SelectIndex indexes into the full pages
            // list, not into this section's subset.
            var entries = pages
                .Select((page, index) => (page, index))
                .Where(entry => entry.page.Item1 == section)
                .ToList();
            // Sections without pages are skipped, so they get no header.
            if (entries.Count == 0)
                continue;

            var sectionHeader = new TextBlock { Text = section.ToUpperInvariant() };
            sectionHeader.Classes.Add(StringTable.r());
            // Only the first header has no top gap; later ones get 14 to separate groups. For
            // example, with two non-empty sections the second header's top margin is 14.
            sectionHeader.Margin = new Thickness(10, nav.Children.Count == 0 ? 0 : 14, 0, 6);
            nav.Children.Add(sectionHeader);

            foreach (var (page, index) in entries)
            {
                var button = new Button { Content = page.Item2 };
                button.Classes.Add(StringTable.X());
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(12, 7);
                button.FontSize = 12.5;
                // The lambda captures the loop variable index, which is scoped to each iteration,
                // so each button selects its own page.
                button.Click += (_, _) => SelectIndex(index);
                tabButtons.Add((button, index));
                nav.Children.Add(button);
            }
        }

        var navScroll = new ScrollViewer { Content = nav, Width = 230 };
        var navBorder = new Border
        {
            Child = navScroll,
            Background = global::Charting.Theme.WithOpacity(Colors.Black, 0.22),
            BorderBrush = global::Charting.Theme.Divider,
            BorderThickness = new Thickness(0, 0, 1, 0)
        };

        var footerPanel = new DockPanel();
        var versionLabel = new TextBlock();
        versionLabel.Classes.Add(StringTable.R());
        versionLabel.Text = StringTable.Kl() + versionText;
        versionLabel.VerticalAlignment = VerticalAlignment.Center;
        versionLabel.Margin = new Thickness(16, 0, 0, 0);
        versionLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        footerPanel.Children.Add(versionLabel);
        var footerBorder = new Border
        {
            Child = footerPanel,
            BorderBrush = global::Charting.Theme.Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 12)
        };
        // The caller's footer is inserted at position 0 and docked left, which leaves versionLabel
        // as the DockPanel's last child, so it fills the remaining width and trims with an
        // ellipsis when space runs out.
        DockPanel.SetDock(footer, Dock.Left);
        footerPanel.Children.Insert(0, footer);

        var main = new DockPanel();
        // The footer border is added first and docked to the bottom, so the scrolling body added
        // after it takes the rest of the height and the footer stays visible while the content
        // scrolls.
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        main.Children.Add(footerBorder);
        var body = new StackPanel { Margin = new Thickness(28, 22, 28, 28) };
        body.Children.Add(header);
        body.Children.Add(contentHost);
        main.Children.Add(new ScrollViewer { Content = body });

        var root = new DockPanel();
        DockPanel.SetDock(navBorder, Dock.Left);
        root.Children.Add(navBorder);
        root.Children.Add(main);

        // With an empty pages list nothing is selected, so the header texts and the content host
        // stay empty. Otherwise the first page matching IsInitialPage is shown, and if FindIndex
        // returns -1 the first page is used.
        if (pages.Count > 0)
        {
            int initial = pages.FindIndex(IsInitialPage);
            SelectIndex(initial >= 0 ? initial : 0);
        }
        return WrapCard(root);

        // Local function that updates the shared title, detail and content and the button
        // highlight. It can run before BuildPage returns because tabButtons is already filled at
        // that point.
        void SelectIndex(int index)
        {
            var page = pages[index];
            titleText.Text = page.Item2;
            detailText.Text = page.Item3;
            contentHost.Content = page.Item4;
            foreach (var (button, buttonIndex) in tabButtons)
                button.Classes.Set("active", buttonIndex == index);
        }
    }

    /// <summary>
    /// When cards are disabled by the theme, the control is returned unchanged and the padding
    /// argument is ignored. Otherwise it is wrapped in a styled Border with a margin of CardGap on
    /// all sides and zero padding unless one is given.
    /// </summary>
    private static Control WrapCard(Control content, Thickness? padding = null)
    {
        if (!global::Charting.Theme.CardsEnabled())
            return content;

        var card = new Border();
        card.Classes.Add(StringTable.ac());
        card.Child = content;
        card.Margin = new Thickness(global::Charting.Theme.CardGap());
        card.Padding = padding ?? new Thickness(0);
        return card;
    }

    /// <summary>
    /// Adds spacing without card styling: the left padding equals the gap, the top padding is zero,
    /// and the right and bottom padding are double. For example, a gap of 8 gives padding 8, 0, 16,
    /// 16.
    /// </summary>
    private static Control WrapPlain(Control content)
    {
        if (!global::Charting.Theme.CardsEnabled())
            return content;

        double gap = global::Charting.Theme.CardGap();
        return new Border
        {
            Child = content,
            Padding = new Thickness(gap, 0, gap * 2, gap * 2)
        };
    }

    /// <summary>
    /// Opens the picker with the menu entries, the pick callback and an uppercased copy of the
    /// saved watchlist symbols as a new list.
    /// </summary>
    private void ShowWatchlist()
    {
        new SymbolPickerWindow(
            BuildMenuEntries(),
            OnSymbolPicked,
            appState.GetSettings().Watchlist.Select(symbol => symbol.ToUpperInvariant()).ToList()).Show(this);
    }

    /// <summary>
    /// Sidebar is a 70-wide DockPanel. The bottom group is added first and docked to the bottom, so
    /// the main items added last fill the space above it.
    /// </summary>
    private Control BuildSidebar()
    {
        var items = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (key, label, icon) in itemDefinitions)
            items.Children.Add(CreateNavItem(key, label, icon));

        var bottom = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        bottom.Children.Add(CreateNavItem(StringTable.ek(), StringTable.eK(), StringTable.KM()));

        var sidebar = new DockPanel { Width = 70, Background = global::Charting.Theme.PanelBackground };
        DockPanel.SetDock(bottom, Dock.Bottom);
        sidebar.Children.Add(bottom);
        sidebar.Children.Add(items);
        return sidebar;
    }

    /// <summary>
    /// Highlights the icon whose key equals currentPage with the accent brush and mutes every other
    /// icon, so it should run after currentPage changes.
    /// </summary>
    private void UpdateIconStrokes()
    {
        foreach (var (key, path) in iconPaths)
            path.Stroke = key == currentPage ? global::Charting.Theme.Accent : global::Charting.Theme.Muted;
    }

    /// <summary>
    /// Header is a single grid row whose columns come from a definition string. Children go to
    /// column 0 for the brand, 1 for the toolbar, 2 for search, 3 for status and 4 for the window
    /// buttons. The whole bar starts a window drag on a left-button press.
    /// </summary>
    private Control BuildHeader2()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.Km()),
            Height = 48,
            Background = global::Charting.Theme.PanelBackground
        };
        AttachDragHandler(header);

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Width = 190,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If the logo asset can't be opened or decoded, the exception is swallowed and the header
        // is built without the image instead of failing.
        try
        {
            brand.Children.Add(new Border
            {
                Width = 70,
                Child = new Image
                {
                    Width = 26,
                    Height = 26,
                    Source = new Bitmap(AssetLoader.Open(new Uri(StringTable.em()))),
                    IsHitTestVisible = false
                }
            });
        }
        catch
        {
        }

        var titles = new StackPanel
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-10, 0, 0, 0)
        };
        titles.Children.Add(new TextBlock
        {
            Text = Program.Debug ? StringTable.Kn() : StringTable.KN(),
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            LetterSpacing = 1.2
        });
        // Stored in a field so the caption text can be changed after the header is built.
        headerCaption = new TextBlock();
        headerCaption.Classes.Add(StringTable.R());
        headerCaption.Text = StringTable.eN();
        headerCaption.FontSize = 10;
        headerCaption.LetterSpacing = 0;
        titles.Children.Add(headerCaption);
        brand.Children.Add(titles);
        header.Children.Add(brand);

        Control toolbar = BuildToolbar2();
        toolbar.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Margin = new Thickness(18, 0, 0, 0);
        Grid.SetColumn(toolbar, 1);
        header.Children.Add(toolbar);

        var searchButton = new Button();
        searchButton.Classes.Add(StringTable.x());
        searchButton.Background = global::Charting.Theme.ControlBackground;
        searchButton.Padding = new Thickness(10, 6);
        searchButton.MinWidth = 260;
        searchButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        searchButton.Margin = new Thickness(0, 0, 14, 0);
        searchButton.VerticalAlignment = VerticalAlignment.Center;
        searchButton.CornerRadius = new CornerRadius(8);

        // Three columns: the search icon, the hint text and the shortcut chip.
        var searchContent = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.KO()) };
        searchContent.Children.Add(IconLibrary.CreateIcon(StringTable.Ko(), 14, null, 1.5));
        var searchHint = new TextBlock
        {
            Text = StringTable.KP(),
            Foreground = global::Charting.Theme.Muted,
            Margin = new Thickness(8, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(searchHint, 1);
        searchContent.Children.Add(searchHint);
        var shortcut = new Border
        {
            Background = global::Charting.Theme.ChipBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1),
            Child = new TextBlock
            {
                Text = OperatingSystem.IsMacOS() ? StringTable.KQ() : StringTable.Kp(),
                FontSize = 10,
                Foreground = global::Charting.Theme.Muted
            }
        };
        Grid.SetColumn(shortcut, 2);
        searchContent.Children.Add(shortcut);
        searchButton.Content = searchContent;
        // Kept in a field so other code can reach the search button after construction.
        headerSearchButton = searchButton;
        ToolTip.SetTip(searchButton, StringTable.Kq());
        searchButton.Click += OnSearchClick;
        Grid.SetColumn(searchButton, 2);
        header.Children.Add(searchButton);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // statusDot and statusLabel are fields, so the connection-style indicator can be recolored
        // and relabeled later. The CornerRadius of 4 on a 7 by 7 border makes it round.
        statusDot = new Border
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            Background = global::Charting.Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusLabel = new TextBlock();
        statusLabel.Classes.Add(StringTable.R());
        statusLabel.VerticalAlignment = VerticalAlignment.Center;
        contentPanel = new Border
        {
            Background = global::Charting.Theme.ControlBackground,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 5),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { statusDot, statusLabel }
            }
        };
        localeCombo = new ComboBox
        {
            MinWidth = 190,
            VerticalAlignment = VerticalAlignment.Center,
            Background = global::Charting.Theme.ControlBackground
        };
        localeCombo.SelectionChanged += OnLocaleSelectionChanged;
        status.Children.Add(contentPanel);
        status.Children.Add(localeCombo);
        Grid.SetColumn(status, 3);
        header.Children.Add(status);

        // In this mode the toolbar, search and locale picker are hidden, and a license button is
        // inserted at the front of the status row.
        if (Program.Debug)
        {
            toolbar.IsVisible = false;
            searchButton.IsVisible = false;
            localeCombo.IsVisible = false;

            var licenseButton = new Button { Content = StringTable.KE() };
            licenseButton.Classes.Add(StringTable.U());
            licenseButton.VerticalAlignment = VerticalAlignment.Center;
            licenseButton.Click += OnLicenseClick;
            status.Children.Insert(0, licenseButton);

            // The expiry badge is also inserted at index 0 after the license button, so it ends up
            // leftmost. It shows the day before the returned expiry date, formatted with the
            // table's format string. With no date, no badge is added.
            DateTime? expiry = TrialGuard.GetExpiryDate();
            if (expiry.HasValue)
            {
                status.Children.Insert(0, new Border
                {
                    Background = global::Charting.Theme.WarningBackground,
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(10, 5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = $"{StringTable.KR()}{expiry.Value.AddDays(-1).ToString(StringTable.Kr())}",
                        FontSize = 11.5
                    }
                });
            }
        }

        // The window control buttons go in the last column, at the header's right edge.
        Control windowButtons = BuildFooter();
        Grid.SetColumn(windowButtons, 4);
        header.Children.Add(windowButtons);
        return header;
    }

    /// <summary>
    /// Only a left-button press starts the move. BeginMoveDrag takes the press event args, so the
    /// move has to begin inside this handler.
    /// </summary>
    private void AttachDragHandler(Control boundary)
    {
        boundary.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(boundary).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
    }

    /// <summary>
    /// Builds the window control buttons in call order: minimize, maximize, close. It returns their
    /// horizontal host panel.
    /// </summary>
    private Control BuildFooter()
    {
        var buttonHost = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Declared before the handler subscription and captured by OnWindowStateChanged, so the
        // handler can reach the button. The null check there covers changes raised before it is
        // assigned.
        Button? maximizeButton = null;

        CreateButton(StringTable.eO(), StringTable.eo(), Minimize, false);
        maximizeButton = CreateButton(StringTable.eP(), StringTable.ep(), ToggleMaximize, false);
        // Each call subscribes another handler to the window's PropertyChanged, and that handler
        // keeps the maximize button's "maximized" class in sync with WindowState.
        PropertyChanged += OnWindowStateChanged;
        CreateButton(StringTable.eQ(), StringTable.CR(), Close, true);
        return buttonHost;

        // Adds the button to buttonHost as a side effect, so the order of calls decides the visual
        // order. Only the close button gets the "close" class.
        Button CreateButton(string content, string tip, Action action, bool isClose)
        {
            var button = new Button { Content = content, VerticalAlignment = VerticalAlignment.Stretch };
            if (isClose)
                button.Classes.Add("close");
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => action();
            buttonHost.Children.Add(button);
            return button;
        }

        void Minimize() => WindowState = WindowState.Minimized;

        // Toggles between Maximized and Normal. From Minimized it goes to Maximized, because only
        // Maximized maps to Normal.
        void ToggleMaximize() =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        // Filters the window's property changes down to WindowState, so that other properties
        // don't restyle the button.
        void OnWindowStateChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty && maximizeButton is not null)
                maximizeButton.Classes.Set("maximized", WindowState == WindowState.Maximized);
        }
    }
}
