using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using App.Controls;
using App.Resources;
using ChartRenderer = Charting.ChartRenderer;

namespace App.Views;

public sealed partial class MacroDashboard
{
    /// <summary>
    /// The side rail lists the tabs, and on the positioning tabs the report codes; the page beside it
    /// draws the fund, the filers or the positioning report of the selected code.
    /// </summary>
    protected override void DrawContent(DrawingContext context)
    {
        hitTargets.Clear();
        context.FillRectangle(Charting.Theme.Bg, new Rect(Bounds.Size));
        var page = ChartRenderer.DrawSidebarPanel(context, Bounds);
        using (context.PushClip(new Rect(0, 0, ChartRenderer.SidebarWidth, Bounds.Height)))
        {
            var y = 12 - sidebarScroll;
            foreach (var tab in Tabs)
            {
                var captured = tab;
                ChartRenderer.DrawMenuItem(context, ref y, TabTitles[tab], tab == activeTab, hoverPoint, hitTargets, () => ActiveTab = captured);
            }
            if (activeTab != StringTable.ec() && activeTab != StringTable.eD())
            {
                ChartRenderer.DrawSectionHeader(context, ref y, TabTitles[activeTab]);
                foreach (var code in Codes)
                {
                    var captured = code;
                    ChartRenderer.DrawMenuItem(context, ref y, code, code == selectedCode, hoverPoint, hitTargets, () => SelectedCode = captured);
                }
            }
        }
        if (activeTab == StringTable.ec()) DrawFund(context, page);
        else if (activeTab == StringTable.eD()) DrawFilers(context, page);
        else DrawPositioning(context, page);
    }

    /// <summary>Opens a tab by its name (the command line and the palette); unknown names are ignored.</summary>
    public void OpenTab(string tab)
    {
        if (Tabs.Contains(tab)) ActiveTab = tab;
    }

    /// <summary>Asset category of a holding as the filing codes it; an empty code counts as other.</summary>
    private static string AssetCategoryOf(FundFilings.Holding holding) =>
        holding.GetAssetCategory().Length > 0 ? holding.GetAssetCategory() : StringTable.qH();

    private static ChartRenderer.TableCell[] BuildHoldingRow(FundFilings.Holding holding, int index) =>
    [
        new((index + 1).ToString(), ChartRenderer.SecondaryTextBrush(), false, null),
        new(holding.GetName() + (holding.GetTitle().Length > 0 ? StringTable.hp() + holding.GetTitle() : StringTable.E()), Charting.Theme.Foreground, false, null),
        new(double.IsNaN(holding.GetBalance()) ? StringTable.FV() : holding.GetBalance().ToString(StringTable.PO()) + StringTable.le() + holding.GetUnits(), Charting.Theme.Text, false, null),
        new(double.IsNaN(holding.GetPercentOfAssets()) ? StringTable.FV() : holding.GetPercentOfAssets().ToString(StringTable.qb()) + StringTable.Qa(), null, false, null),
        new(FormatMoney(holding.GetValue()), Charting.Theme.Foreground, true, null),
        new(AssetCategoryOf(holding), Charting.Theme.Text, false, null),
        new(holding.GetCountry(), Charting.Theme.Text, false, null)
    ];
}
