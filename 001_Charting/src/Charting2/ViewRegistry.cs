using System.Collections.Generic;
using App.Resources;

namespace Charting2;

/// <summary>
/// The views a workspace tab may show besides the chart views: the modes of the terminal view
/// (the same keys as <c>GexChart.legendKeys</c>; listed here so that the workspace layout does not
/// depend on the view).
/// </summary>
public static class ViewRegistry
{
    public static readonly HashSet<string> Views = new()
    {
        StringTable.RW(), StringTable.rJ(), StringTable.rj(), StringTable.rK(),
        StringTable.rp(), StringTable.rQ(), StringTable.rS(), StringTable.rT(),
        StringTable.rt(), StringTable.Gz(), StringTable.rk(), StringTable.ru(),
        StringTable.rL(), StringTable.RZ(), StringTable.ri(), StringTable.Fm(),
        StringTable.rV(), StringTable.rn(), StringTable.rO(), StringTable.Ry(),
        StringTable.ro(), StringTable.Rz(), StringTable.rA(), StringTable.rm(),
        StringTable.rM(), StringTable.rl()
    };
}
