/*
 * Builds the chart area of the main window: a main chart with a side drawing toolbar, plus three
 * comparison charts arranged by the layout saved in settings. BuildChartArea pads the saved
 * comparison-chart list, then creates one pane per slot. Each pane reads and writes its slot's
 * settings object through a SymbolSelector. LayoutCharts rebuilds the shared chartGrid from
 * activePanel and extraPanes whenever the layout changes. ApplyCvdVisibility resizes the CVD
 * columns of mainGrid and keeps the last usable width in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using App.Resources;
using App.Views;
using Flow.Terminal;
using Flow.Terminal.Controls;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Построение области центрального графика: основной график + набор сравнительных панелей,
    /// упорядоченных сеткой по выбранному режиму.
    /// </summary>
    private Control BuildChartArea()
    {
        // The main chart with its toolbar must exist before LayoutCharts runs, because every
        // layout branch places activePanel at cell 0,0.
        activePanel = BuildDrawingPanel(mainChart);
        chartGrid = new Grid();

        // Состав сравнительных окон хранится в настройках; дополняем пустыми до числа слотов.
        while (appState.GetSettings().ExtraCharts.Count < 3)
            appState.GetSettings().ExtraCharts.Add(new ExtraChart());

        for (int index = 0; index < 3; index++)
        {
            // extraPanes is appended to, not replaced. LayoutCharts hides entries by their
            // position, so entry i stays tied to settings slot i.
            extraPanes.Add(CreateExtraChart(index));
        }
        LayoutCharts();
        return chartGrid;
    }

    // Панель сравнительного графика: строка выбора инструмента и таймфрейма над графиком.
    private (Control, ChartPane) CreateExtraChart(int index)
    {
        var selector = new SymbolSelector();
        selector.Owner = this;
        selector.Chart = appState.GetSettings().ExtraCharts[index];
        // The pane's drawings are keyed by the saved symbol. The timeframe is stored in seconds
        // and converted to milliseconds with a long multiply, so 300 s becomes 300000.
        var pane = new ChartPane(appState) { DrawingKey = selector.Chart.Symbol };
        pane.SetPendingTime(selector.Chart.TfSec * 1000L);
        // The tracked pane is kept on the selector so its symbol and timeframe handlers can act on
        // this pane.
        selector.Pane = (ChartPane)TrackVisual(pane);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 2)
        };
        // Both the watchlist items and the saved symbol are upper-cased, so a symbol saved in a
        // different case still matches its list entry.
        selector.SymbolCombo = new ComboBox
        {
            ItemsSource = appState.GetSettings().Watchlist.Select(symbol => symbol.ToUpperInvariant()).ToList(),
            MinWidth = 80,
            FontSize = 11,
            SelectedItem = selector.Chart.Symbol.ToUpperInvariant()
        };
        selector.SymbolCombo.SelectionChanged += selector.OnSymbolChanged;
        row.Children.Add(selector.SymbolCombo);

        selector.Buttons = new List<(Button, int)>();
        // Each preset gets its own handler object that carries the owning selector and the
        // preset's seconds into the click.
        foreach (var (label, seconds) in timeframePresets)
        {
            var handler = new TimeframeSelector { Owner = selector, Seconds = seconds };
            var button = new Button { Content = label, Classes = { StringTable.X() }, FontSize = 10, Padding = new Thickness(5, 1) };
            // Only the button whose seconds equal the saved timeframe gets the class from
            // StringTable.V(), which marks the current choice.
            button.Classes.Set(StringTable.V(), handler.Owner.Chart.TfSec == handler.Seconds);
            button.Click += handler.Execute;
            // The (button, seconds) pairs are kept on the selector, so the marked button can be
            // found again by its seconds.
            handler.Owner.Buttons.Add((button, handler.Seconds));
            row.Children.Add(button);
        }

        var applyButton = new Button
        {
            Content = StringTable.fl(),
            Classes = { StringTable.X() },
            FontSize = 10,
            Margin = new Thickness(8, 0, 0, 0)
        };
        ToolTip.SetTip(applyButton, StringTable.fM());
        applyButton.Click += selector.OnSymbolApplied;
        row.Children.Add(applyButton);

        // The header is docked to the top. The pane is added last, so it fills the remaining
        // space.
        var dock = new DockPanel();
        var header = WrapWithBorder(row, new Thickness(0, 0, 0, 1));
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);
        dock.Children.Add(selector.Pane);
        // The caller gets the whole docked block for grid placement and the pane itself for direct
        // access.
        return (dock, selector.Pane);
    }

    /// <summary>
    /// Раскладка области графиков по текущему режиму: 1 окно, 2 окна (в ряд или столбец)
    /// или 4 окна сеткой. Неиспользуемые сравнительные панели скрываются.
    /// </summary>
    private void LayoutCharts()
    {
        var layout = appState.GetSettings().ChartLayout;
        // Layouts with two charts show one comparison pane, and the grid layout shows all three.
        // Any other value shows none.
        var visibleCount = layout == StringTable.Fz() ? 1
                 : layout == StringTable.fB() ? 1
                 : layout == StringTable.fc() ? 3
                 : 0;

        // PlaceInGrid adds children, so the grid is emptied of children and track definitions
        // first. Otherwise each re-layout would stack duplicates.
        chartGrid.Children.Clear();
        chartGrid.RowDefinitions.Clear();
        chartGrid.ColumnDefinitions.Clear();

        if (layout == StringTable.Fz())
        {
            // два графика в одной строке через разделитель
            chartGrid.ColumnDefinitions = new ColumnDefinitions(StringTable.fm());
            // Cells 0, 1 and 2 of the track string are used: chart, splitter, comparison pane. The
            // vertical case below follows the same order.
            PlaceInGrid(activePanel, 0, 0);
            PlaceInGrid(CreateSplitter(true), 0, 1);
            PlaceInGrid(extraPanes[0].Item1, 0, 2);
        }
        else if (layout == StringTable.fB())
        {
            // два графика друг над другом через разделитель
            chartGrid.RowDefinitions = new RowDefinitions(StringTable.fm());
            PlaceInGrid(activePanel, 0, 0);
            PlaceInGrid(CreateSplitter(false), 1, 0);
            PlaceInGrid(extraPanes[0].Item1, 2, 0);
        }
        else if (layout == StringTable.fc())
        {
            // сетка 2x2: разделители проходят через всю высоту и всю ширину
            chartGrid.ColumnDefinitions = new ColumnDefinitions(StringTable.fm());
            chartGrid.RowDefinitions = new RowDefinitions(StringTable.fm());
            PlaceInGrid(activePanel, 0, 0); // основной график — в первой ячейке
            PlaceInGrid(extraPanes[0].Item1, 0, 2);
            PlaceInGrid(extraPanes[1].Item1, 2, 0);
            PlaceInGrid(extraPanes[2].Item1, 2, 2);
            var verticalSplitter = CreateSplitter(true);
            // Each splitter spans all three tracks, so one drag resizes both charts on its side of
            // the grid.
            Grid.SetRowSpan(verticalSplitter, 3);
            PlaceInGrid(verticalSplitter, 0, 1);
            var horizontalSplitter = CreateSplitter(false);
            Grid.SetColumnSpan(horizontalSplitter, 3);
            PlaceInGrid(horizontalSplitter, 1, 0);
        }
        else
        {
            // 1 окно: только график
            PlaceInGrid(activePanel, 0, 0);
        }

        // Panes beyond the visible count are hidden, as well as left out of the grid. For example,
        // in a two-chart layout only index 0 stays visible.
        for (int i = 0; i < extraPanes.Count; i++)
            extraPanes[i].Item1.IsVisible = i < visibleCount;

        RefreshVisuals();
    }

    // Боковая панель рисования слева от графика: основные инструменты кнопками,
    // редкие — в выпадающем меню, ниже — служебные кнопки и палитра цветов.
    private Control BuildDrawingPanel(ChartPane chart)
    {
        var bar = new DrawToolsBar();
        bar.Chart = chart;
        var panel = new DockPanel();
        // The button column width depends on the theme: 44 for the modern theme, otherwise 46.
        bar.ButtonPanel = new StackPanel { Width = global::Charting.Theme.IsModern() ? 44 : 46, Spacing = 2, Margin = new Thickness(2, 6) };
        // Each frequent tool has two icon names, one per theme, plus a tooltip.
        var tools = new (DrawTool Tool, string SvgName, string Tip)[]
        {
            (DrawTool.Trend, global::Charting.Theme.IsModern() ? StringTable.fn() : StringTable.fN(), StringTable.fO()),
            (DrawTool.Ray, global::Charting.Theme.IsModern() ? StringTable.fP() : StringTable.fo(), StringTable.fp()),
            (DrawTool.Extended, global::Charting.Theme.IsModern() ? StringTable.fq() : StringTable.fQ(), StringTable.fR()),
            (DrawTool.Arrow, global::Charting.Theme.IsModern() ? StringTable.fS() : StringTable.fr(), StringTable.fs()),
            (DrawTool.HLine, global::Charting.Theme.IsModern() ? StringTable.ft() : StringTable.fT(), StringTable.fU()),
            (DrawTool.HRay, global::Charting.Theme.IsModern() ? StringTable.fV() : StringTable.fu(), StringTable.fv()),
            (DrawTool.VLine, global::Charting.Theme.IsModern() ? StringTable.fw() : StringTable.fW(), StringTable.fX()),
            (DrawTool.Rect, global::Charting.Theme.IsModern() ? StringTable.fY() : StringTable.fx(), StringTable.fy()),
            (DrawTool.Fib, global::Charting.Theme.IsModern() ? StringTable.fz() : StringTable.fZ(), StringTable.GA()),
            (DrawTool.Long, global::Charting.Theme.IsModern() ? StringTable.Ga() : StringTable.cp(), StringTable.GB()),
            (DrawTool.Short, global::Charting.Theme.IsModern() ? StringTable.GC() : StringTable.Gb(), StringTable.Gc()),
            (DrawTool.Measure, global::Charting.Theme.IsModern() ? StringTable.Gd() : StringTable.GD(), StringTable.GE()),
            (DrawTool.Text, global::Charting.Theme.IsModern() ? StringTable.GF() : StringTable.Ge(), StringTable.Gf()),
        };
        bar.DrawToolButtons = [];
        // Each toggle holds its tool and host toolbar. The button-to-tool pairs are recorded in
        // DrawToolButtons.
        foreach (var (tool, icon, tip) in tools)
        {
            var toggle = new DrawToolToggle { Host = bar, Tool = tool };
            var button = toggle.Host.CreateToolButton(icon, tip);
            button.Click += toggle.OnClick;
            toggle.Host.DrawToolButtons.Add((button, toggle.Tool));
        }
        // Редкие инструменты — в выпадающем меню
        bar.DrawTools = new (DrawTool Tool, string Tip)[]
        {
            (DrawTool.Channel, StringTable.GG()), (DrawTool.RegChannel, StringTable.Gg()),
            (DrawTool.Pitchfork, StringTable.GH()), (DrawTool.FibExt, StringTable.Gh()),
            (DrawTool.FibTime, StringTable.GI()), (DrawTool.FibFan, StringTable.Gi()),
            (DrawTool.GannFan, StringTable.GJ()), (DrawTool.Elliott, StringTable.Gj()),
            (DrawTool.ElliottAbc, StringTable.GK()),
            (DrawTool.Supply, StringTable.Gk()), (DrawTool.Demand, StringTable.GL()),
            (DrawTool.Ellipse, StringTable.Gl()),
            (DrawTool.Triangle, StringTable.GM()), (DrawTool.Callout, StringTable.Gm()),
            (DrawTool.PriceRange, StringTable.GN()), (DrawTool.DateRange, StringTable.Gn()),
        };
        bar.ToolsToggleButton = bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.Go() : StringTable.GO(), StringTable.GP());
        var menu = new MenuFlyout();
        foreach (var (tool, tip) in bar.DrawTools)
        {
            var select = new DrawToolSelect { Host = bar, Tool = tool };
            var item = new MenuItem { Header = tip };
            item.Click += select.OnClick;
            menu.Items.Add(item);
        }
        bar.ToolsToggleButton.Flyout = menu;

        // The toolbar is notified through UpdateToolStates whenever the chart's drawings change.
        bar.Chart.AddDrawingChangedHandler(bar.UpdateToolStates);

        bar.ButtonPanel.Children.Add(new Border
        {
            Height = 1,
            Background = global::Charting.Theme.DividerBrush,
            Margin = new Thickness(0, 4)
        });
        // The level, session, VWAP and clear buttons keep references on the toolbar. The rebuild
        // button only gets its click handler.
        bar.LevelsButton = bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.GQ() : StringTable.Gp(), StringTable.Gq());
        bar.LevelsButton.Click += bar.OnLevelsToggled;
        bar.SessionButton = bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.Gr() : StringTable.GR(), StringTable.GS());
        bar.SessionButton.Click += bar.OnBandsToggled;
        bar.VwapButton = bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.GT() : StringTable.Gs(), StringTable.Gt());
        bar.VwapButton.Click += bar.OnVwapToggled;
        bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.Gu() : StringTable.GU(), StringTable.GV()).Click += bar.OnRebuildClicked;
        bar.ConfirmButton = bar.CreateToolButton(global::Charting.Theme.IsModern() ? StringTable.eQ() : StringTable.Gv(), StringTable.GW());
        // LastClickTime is set before the clear handler is attached, so that handler starts from a
        // defined time value.
        bar.LastClickTime = DateTime.MinValue;
        bar.ConfirmButton.Click += bar.OnClearClicked;

        // Палитра цветов
        bar.ButtonPanel.Children.Add(new Border
        {
            Height = 1,
            Background = global::Charting.Theme.DividerBrush,
            Margin = new Thickness(0, 4)
        });
        foreach (var color in DrawingToolController.DefaultColors)
        {
            var apply = new PresetApplyHandler { Host = bar, PresetName = color };
            // Color.Parse turns each preset string into the swatch colour and throws on a string
            // it cannot parse. In the modern theme the swatch is 14 high, 22 wide and has radius
            // 7, which rounds both ends. The classic theme stretches it to the column width.
            var swatch = new Button
            {
                Background = new SolidColorBrush(Color.Parse(apply.PresetName), 1),
                Height = 14,
                Width = global::Charting.Theme.IsModern() ? 22 : double.NaN,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 2),
                HorizontalAlignment = global::Charting.Theme.IsModern() ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(global::Charting.Theme.IsModern() ? 7 : 0)
            };
            ToolTip.SetTip(swatch, StringTable.Gw());
            swatch.Click += apply.OnClick;
            apply.Host.ButtonPanel.Children.Add(swatch);
        }

        // The vertical scroll bar is hidden, but a long tool column still scrolls inside the
        // viewer.
        var scroll = new ScrollViewer
        {
            Content = bar.ButtonPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
        var side = WrapWithBorder(scroll, new Thickness(0, 0, 1, 0));
        // The toolbar is docked left and the chart is added last, so the chart fills the rest of
        // the panel.
        DockPanel.SetDock(side, Dock.Left);
        panel.Children.Add(side);
        panel.Children.Add(bar.Chart);
        return panel;
    }

    /// <summary>
    /// Показ или скрытие панели CVD с сохранением её ширины.
    /// </summary>
    private void ApplyCvdVisibility()
    {
        var showCvd = appState.GetSettings().ShowCvd;
        // Column 2 holds the CVD panel and column 1 its 5-pixel splitter.
        var width = mainGrid.ColumnDefinitions[2].Width;
        // The width is saved only while hiding, and only when it is an absolute size over 50. A
        // collapsed width of 0 never overwrites the saved one. For example, a panel dragged to 320
        // saves 320.
        if (!showCvd && width.IsAbsolute && width.Value > 50)
            appState.GetSettings().CvdWidth = width.Value;
        mainGrid.ColumnDefinitions[1].Width = new GridLength(showCvd ? 5 : 0);
        // The restored width is at least 200. A saved 320 comes back as 320, while a saved 150
        // comes back as 200.
        mainGrid.ColumnDefinitions[2].Width = new GridLength(showCvd ? Math.Max(200, appState.GetSettings().CvdWidth) : 0);
        cvdSplitter.IsVisible = showCvd;
        // The toolbar button takes the StringTable.V() class while CVD is shown, matching the
        // timeframe buttons' marking.
        chartButton.Classes.Set(StringTable.V(), showCvd);
        RefreshVisuals();
    }

    /// <summary>
    /// Returns a thin 1 by 16 vertical divider with 8 pixels of space on each side.
    /// </summary>
    private static Control CreateSeparator()
    {
        return new Border { Width = 1, Height = 16, Background = global::Charting.Theme.DividerBrush, Margin = new Thickness(8, 0) };
    }
}
