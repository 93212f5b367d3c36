/*
 * Builds the toolbar of a terminal view's tab: a symbol list, an orientation chip and a reload
 * chip. The symbol and orientation changes are written into the WsTab, pushed to the view through
 * ApplyTab and saved; reload only asks the view to reload and changes nothing stored.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using App.Resources;
using Flow.Terminal;
using TerminalView = Charting2.GexChart;

namespace Charting;

public sealed partial class WorkspacePanel
{
    /// <summary>
    /// The toolbar of a terminal view's panel: the symbol picker, the orientation switch and the
    /// reload chip. Each change is stored on the tab, handed to the view and saved.
    /// </summary>
    private Control BuildTerminalBar(WsNode node, WsTab tab, TerminalView terminal)
    {
        StackPanel bar = new() { Orientation = Orientation.Horizontal, Spacing = 4, Height = 26 };
        // A stored symbol that is not among the configured entries is appended so the combo can
        // still show it as selected.
        List<string> symbols = [StringTable.E(), .. Settings.OptionsUnderlyings];
        if (tab.Symbol.Length > 0 && !symbols.Contains(tab.Symbol)) symbols.Add(tab.Symbol);
        ComboBox symbolBox = new()
        {
            ItemsSource = symbols, SelectedItem = tab.Symbol, FontSize = 10.0, FontFamily = ChromeFont,
            MinHeight = 22.0, Height = 22.0, VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(symbolBox, StringTable.Sd());
        symbolBox.SelectionChanged += (_, _) =>
        {
            // A cleared selection leaves the tab untouched.
            if (symbolBox.SelectedItem is not string symbol) return;
            tab.Symbol = symbol;
            ApplyTab(terminal, tab);
            Save(false);
        };
        bar.Children.Add(symbolBox);
        Border vertical = CreateChip(StringTable.TerminalVertical(), tab.Vertical);
        vertical.VerticalAlignment = VerticalAlignment.Center;
        vertical.PointerPressed += (_, e) =>
        {
            tab.Vertical = !tab.Vertical;
            ApplyTab(terminal, tab);
            Save();
            // Marking the press handled keeps it from bubbling to the panel's own pointer
            // handlers.
            e.Handled = true;
        };
        bar.Children.Add(vertical);
        Border reload = CreateChip(StringTable.Sf(), false);
        ToolTip.SetTip(reload, StringTable.SG());
        reload.VerticalAlignment = VerticalAlignment.Center;
        reload.PointerPressed += (_, e) =>
        {
            terminal.Reload();
            e.Handled = true;
        };
        bar.Children.Add(reload);
        return bar;
    }
}
