using System.Collections.Generic;

namespace Charting2;

/// <summary>
/// The views a workspace tab may show besides the chart views: the modes of the terminal view.
/// </summary>
public static class ViewRegistry
{
    public static readonly HashSet<string> Views = new(GexChart.legendKeys);
}
