using System.Collections.Generic;
using Avalonia;
using Xunit;

namespace Charting.Tests;

public class LabelPlacementTests
{
    [Fact]
    public void LabelsAtOnePriceAreStackedWithoutOverlap()
    {
        var placed = new List<Rect>();
        double first = OverlayPainter.PlaceLabelRow(placed, 0, 100, 50, 10);
        double below = OverlayPainter.PlaceLabelRow(placed, 0, 100, 50, 10);
        double above = OverlayPainter.PlaceLabelRow(placed, 0, 100, 50, 10, preferUp: true);
        double elsewhere = OverlayPainter.PlaceLabelRow(placed, 200, 100, 50, 10);

        Assert.Equal(100, first);
        // The next label moves just past the one it hit, with a 2 px gap.
        Assert.Equal(112, below);
        Assert.Equal(88, above);
        // A label clear of the others keeps its row.
        Assert.Equal(100, elsewhere);
        for (int i = 0; i < placed.Count; i++)
            for (int j = i + 1; j < placed.Count; j++)
                Assert.False(placed[i].Intersects(placed[j]));
    }
}
