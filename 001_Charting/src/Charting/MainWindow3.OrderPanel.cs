/*
 * Builds two Avalonia control trees for the window from the shared appState. BuildContent returns
 * a DockPanel with a header of order controls docked on top and a LadderControl filling the rest.
 * BuildLayout2 returns a grid of summary, tape and delta controls. Header handlers change the
 * object returned by appState.GetSettings() and then call appState.ApplyOrderSettings, either with
 * one named value or with none after a toggle was flipped in place. BuildContent also assigns the
 * footerLabel, periodTextBox, riskUnitText, hintText and pageState fields.
 */
namespace Charting;

using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Charting2;

// ---------------------------------------------------------------------------
// Main Window
// ---------------------------------------------------------------------------
public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Stacks the header rows top to bottom in the order they are added: balance, quantity, two
    /// preset rows, bracket, risk, BE/trail, kill switch, status and note. The header is then
    /// wrapped in a border, and the ladder is added as the last DockPanel child.
    /// </summary>
    private Control BuildContent()
    {
        var dockPanel = new DockPanel { Background = global::Charting.Theme.Display };

        // ===== HEADER =====
        var header = new StackPanel
        {
            Margin = new Thickness(12, 10, 12, 10),
            Spacing = 8,
        };

        // Balance grid
        var balanceGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.gY()),
        };
        
        // With no column set, this label stays in column 0 and footerLabel goes in column 1,
        // right-aligned.
        balanceGrid.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.gy() });
        
        footerLabel = new TextBlock { Text = StringTable.gZ(), HorizontalAlignment = HorizontalAlignment.Right, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(footerLabel, 1);
        balanceGrid.Children.Add(footerLabel);
        header.Children.Add(balanceGrid);

        // Qty preset bar with inline +/−
        var qtyBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The 34-unit label width matches the label on the BE/trail row, so the controls on both
        // rows start at the same horizontal offset.
        qtyBar.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.gz(), Width = 34, VerticalAlignment = VerticalAlignment.Center });

        var qtyMinusBtn = new Button { Content = StringTable.HA(), Width = 28 };
        // The box is filled once from appState.GetQuantityLots() when the layout is built.
        periodTextBox = new TextBox { Text = appState.GetQuantityLots().ToString(), Width = 52, HorizontalContentAlignment = HorizontalAlignment.Center };
        var qtyPlusBtn = new Button { Content = StringTable.Ha(), Width = 28 };

        // The minus and plus buttons pass the clicked button itself to AnsiColors, while the
        // preset buttons below pass their preset value.
        qtyMinusBtn.Click += (_, _) => AnsiColors(qtyMinusBtn);
        qtyPlusBtn.Click += (_, _) => AnsiColors(qtyPlusBtn);
        // The quantity is applied only when the text parses as a positive int. Text such as "0",
        // "-2" or "abc" is ignored and left in the box unchanged.
        periodTextBox.LostFocus += (_, _) => { if (int.TryParse(periodTextBox.Text, out var v) && v > 0) appState.ApplyOrderSettings(qty: v); };

        qtyBar.Children.Add(qtyMinusBtn);
        qtyBar.Children.Add(periodTextBox);
        qtyBar.Children.Add(qtyPlusBtn);
        // With the panel spacing of 4 on each side, this 6-wide border leaves 4 + 6 + 4 = 14 units
        // between the plus button and the first preset.
        qtyBar.Children.Add(new Border { Width = 6 }); // gap

        foreach (var preset in appState.GetSettings().QtyPresets)
        {
            // Each button's click handler captures its own preset value through p.
            var p = preset;
            var btn = new Button { Content = p.ToString(), Classes = { StringTable.X() } };
            btn.Click += (_, _) => AnsiColors(p);
            qtyBar.Children.Add(btn);
        }

        header.Children.Add(qtyBar);

        // Preset grids: 2 columns — top row: BP1 / BP2, bottom row: BP3 / BP4
        var presetGrid = new UniformGrid { Columns = 2, Height = 40 };
        var bp1 = new Button { Content = StringTable.HB(), Classes = { StringTable.ae() }, Margin = new Thickness(0, 0, 3, 0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
        var bp2 = new Button { Content = StringTable.Hb(), Classes = { StringTable.aE() }, Margin = new Thickness(3, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
        // The four preset buttons map to SelectDesk indices 0 to 3 in reading order: 0 and 1 on
        // this row, 2 and 3 on the row below.
        bp1.Click += (_, _) => SelectDesk(0);
        bp2.Click += (_, _) => SelectDesk(1);
        presetGrid.Children.Add(bp1);
        presetGrid.Children.Add(bp2);
        header.Children.Add(presetGrid);

        var presetGrid2 = new UniformGrid { Columns = 2 };
        var bp3 = new Button { Content = StringTable.HC(), Margin = new Thickness(0, 0, 3, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        var bp4 = new Button { Content = StringTable.Hc(), Margin = new Thickness(3, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        bp3.Click += (_, _) => SelectDesk(2);
        bp4.Click += (_, _) => SelectDesk(3);
        presetGrid2.Children.Add(bp3);
        presetGrid2.Children.Add(bp4);
        header.Children.Add(presetGrid2);

        // Bracket + Mults row
        var bracketMultsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var bracketBtn = new Button { Content = StringTable.HD(), Classes = { StringTable.X() } };
        // Classes.Set adds the class when BracketEnabled is true and removes it when false, so the
        // button's first look matches the stored setting.
        bracketBtn.Classes.Set(StringTable.V(), appState.GetSettings().BracketEnabled);
        bracketBtn.Click += (_, _) =>
        {
            // The setting is flipped on the shared settings object, then ApplyOrderSettings is called with no
            // arguments to apply the change.
            appState.GetSettings().BracketEnabled = !appState.GetSettings().BracketEnabled;
            appState.ApplyOrderSettings();
            TrackVisual(bracketBtn);
        };
        var bracketStopBox = new TextBox { Text = appState.GetSettings().BracketStopTicks.ToString(), Width = 50, HorizontalContentAlignment = HorizontalAlignment.Center };
        var bracketTargetBox = new TextBox { Text = appState.GetSettings().BracketTargetTicks.ToString(), Width = 50, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Unlike the quantity box, these two handlers pass on any int that parses, with no sign
        // check.
        bracketStopBox.LostFocus += (_, _) => { if (int.TryParse(bracketStopBox.Text, out var v)) appState.ApplyOrderSettings(stopTicks: v); };
        bracketTargetBox.LostFocus += (_, _) => { if (int.TryParse(bracketTargetBox.Text, out var v)) appState.ApplyOrderSettings(targetTicks: v); };
        bracketMultsRow.Children.Add(bracketBtn);
        bracketMultsRow.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.Hd(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        bracketMultsRow.Children.Add(bracketStopBox);
        bracketMultsRow.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.HE(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        bracketMultsRow.Children.Add(bracketTargetBox);
        bracketMultsRow.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.He(), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(bracketMultsRow);

        // Risk sizing row
        var riskRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var riskBtn = new Button { Content = StringTable.HF(), Classes = { StringTable.X() } };
        riskBtn.Classes.Set(StringTable.V(), appState.GetSettings().RiskSizing);
        ToolTip.SetTip(riskBtn, StringTable.Hf());
        // The amount is formatted with InvariantCulture so that the parse in the LostFocus handler
        // below can read it back.
        var riskUsdBox = new TextBox { Text = appState.GetSettings().RiskUsd.ToString(StringTable.cL(), System.Globalization.CultureInfo.InvariantCulture), Width = 64, HorizontalContentAlignment = HorizontalAlignment.Center };
        riskUnitText = new TextBlock { Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center };
        riskBtn.Click += (_, _) =>
        {
            appState.GetSettings().RiskSizing = !appState.GetSettings().RiskSizing;
            appState.ApplyOrderSettings();
        };
        // Parsed with InvariantCulture, the same culture the box is filled with, so a value such
        // as "1.5" reads the same on every locale.
        riskUsdBox.LostFocus += (_, _) => { if (decimal.TryParse(riskUsdBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)) appState.ApplyOrderSettings(riskUsd: v); };
        // A second LostFocus handler on the stop box; both run, so a stop edit is applied with
        // stopTicks and then ApplyOrderSettings runs again with no arguments.
        bracketStopBox.LostFocus += (_, _) => appState.ApplyOrderSettings();

        riskRow.Children.Add(riskBtn);
        riskRow.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.HG(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        riskRow.Children.Add(riskUsdBox);
        riskRow.Children.Add(riskUnitText);
        header.Children.Add(riskRow);

        // BE / Trail row
        var beTrailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        beTrailRow.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = StringTable.Hh(), VerticalAlignment = VerticalAlignment.Center, Width = 34 });
        var beBtn = new Button { Content = StringTable.Hg(), Classes = { StringTable.X() } };
        var trailBtn = new Button { Content = StringTable.HH(), Classes = { StringTable.X() } };
        beBtn.Classes.Set(StringTable.V(), appState.GetSettings().BeEnabled);
        trailBtn.Classes.Set(StringTable.V(), appState.GetSettings().TrailEnabled);
        // The row's tooltip lists the break-even and trailing settings (TradeSettingsPanel).
        var tradePanel = new TradeSettingsPanel { Owner = this, TooltipPanel = beTrailRow, BeToggle = beBtn, TrailToggle = trailBtn };
        // Syncs both toggle classes with the current settings, then rebuilds the row tooltip. It
        // runs once at build time so the first state is shown, and again after each toggle click.
        void UpdateTooltip()
        {
            beBtn.Classes.Set(StringTable.V(), appState.GetSettings().BeEnabled);
            trailBtn.Classes.Set(StringTable.V(), appState.GetSettings().TrailEnabled);
            tradePanel.UpdateTooltip();
        }
        UpdateTooltip();
        // Each toggle flips its setting, applies it with ApplyOrderSettings, then refreshes the tooltip so it
        // shows the new state.
        beBtn.Click += (_, _) => { appState.GetSettings().BeEnabled = !appState.GetSettings().BeEnabled; appState.ApplyOrderSettings(); UpdateTooltip(); };
        trailBtn.Click += (_, _) => { appState.GetSettings().TrailEnabled = !appState.GetSettings().TrailEnabled; appState.ApplyOrderSettings(); UpdateTooltip(); };
        beTrailRow.Children.Add(beBtn);
        beTrailRow.Children.Add(trailBtn);
        header.Children.Add(beTrailRow);

        // Kill Switch
        var killSwitchBtn = new Button { Content = StringTable.HI(), Classes = { StringTable.aF() }, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The handler reads the hintText field when clicked. The assignment below has run by then
        // because it happens before BuildContent returns. Nothing in this method hides the text
        // again once it is shown.
        killSwitchBtn.Click += (_, _) => { appState.FlattenPosition(); hintText.IsVisible = true; };
        header.Children.Add(killSwitchBtn);

        // Status text
        hintText = new TextBlock { Foreground = global::Charting.Theme.Warn, TextWrapping = TextWrapping.Wrap, IsVisible = false, FontWeight = FontWeight.SemiBold, Text = StringTable.Hi() };
        header.Children.Add(hintText);

        // Safety note
        header.Children.Add(new TextBlock { Classes = { StringTable.R() }, FontSize = 9, TextWrapping = TextWrapping.Wrap, Text = StringTable.HJ() });

        // Only the bottom edge gets a 1-unit border, which separates the header from the ladder.
        Border headerBorder = WrapWithBorder(header, new Thickness(0, 0, 0, 1));
        DockPanel.SetDock(headerBorder, Dock.Top);
        dockPanel.Children.Add(headerBorder);

        // ===== MAIN CONTENT =====
        pageState = (global::App.Views.LadderControl)TrackVisual(new global::App.Views.LadderControl(appState));
        // This is the last child and has no Dock set, so under DockPanel's default LastChildFill
        // it takes all the space left below the header.
        dockPanel.Children.Add(pageState);

        return dockPanel;
    }
    /// <summary>
    /// Places its controls on rows 0 to 2 and columns 0 and 1 of a grid whose definitions come from
    /// string table entries. The summary spans row 0. One tape fills column 0 across rows 1 and 2,
    /// while column 1 holds the other tape over the delta control.
    /// </summary>
    private Control BuildLayout2()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.Hj()),
            RowDefinitions = new RowDefinitions(StringTable.HK()),
        };
        // The summary sits in row 0 and spans both columns; its margin is Theme.ShellPadding on the left,
        // top and right, and zero at the bottom so it sits flush with the tapes below.
        var bal = TrackVisual(new TradeSummaryControl(appState));
        bal.Margin = new Thickness(global::Charting.Theme.ShellPadding, global::Charting.Theme.ShellPadding, global::Charting.Theme.ShellPadding, 0);
        Grid.SetColumnSpan(bal, 2);
        grid.Children.Add(bal);

        // The 1-unit right edge divides this tape from column 1, and it spans rows 1 and 2 so it
        // matches the combined height of the two controls beside it.
        var book = WrapWithOptionalBorder(TrackVisual(new TradeTapeControl(appState, false)), new Thickness(0, 0, 1, 0));
        Grid.SetRow(book, 1);
        Grid.SetRowSpan(book, 2);
        grid.Children.Add(book);

        // The second tape differs from the first only by its true flag. Its 1-unit bottom edge
        // separates it from the delta control in row 2.
        var trades = WrapWithOptionalBorder(TrackVisual(new TradeTapeControl(appState, true)), new Thickness(0, 0, 0, 1));
        Grid.SetColumn(trades, 1);
        Grid.SetRow(trades, 1);
        grid.Children.Add(trades);

        // WrapCard receives null as its second argument, while the tapes get an explicit border
        // thickness.
        var log = WrapCard(TrackVisual(new DeltaLabelControl(appState)), null);
        Grid.SetColumn(log, 1);
        Grid.SetRow(log, 2);
        grid.Children.Add(log);

        return grid;
    }
}
