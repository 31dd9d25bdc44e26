/*
 * Checks that TreemapLayout.Arrange places weighted items as tiles inside the bounds, each with an
 * area in proportion to its weight.
 */
using VibeVac.Windows;
using Xunit;

namespace VibeVac.Tests;

public class TreemapLayoutTests
{
    [Fact]
    public void ArrangeFillsTheBoundsInProportionAndLeavesOutZeroWeights()
    {
        var bounds = new TileRect(10, 20, 60, 40);
        long[] weights = [1, 6, 0, 3, 2];

        var tiles = TreemapLayout.Arrange(weights, weight => weight, bounds).ToList();

        // The zero weight gets no tile, and the other tiles come back largest first: 6, 3, 2, 1.
        Assert.Equal([6L, 3, 2, 1], tiles.Select(tile => tile.Value));
        foreach (var (weight, rect) in tiles)
        {
            // The 1e-9 slack allows for floating-point rounding at the edges.
            Assert.InRange(rect.X, bounds.X - 1e-9, bounds.X + bounds.Width);
            Assert.InRange(rect.Y, bounds.Y - 1e-9, bounds.Y + bounds.Height);
            Assert.InRange(rect.X + rect.Width, bounds.X, bounds.X + bounds.Width + 1e-9);
            Assert.InRange(rect.Y + rect.Height, bounds.Y, bounds.Y + bounds.Height + 1e-9);
            // A bounds area of 60 × 40 = 2400 over a total weight of 12 gives 200 per unit, so
            // weight 6 needs an area of 1200, checked to six decimal places.
            Assert.Equal(weight * 60 * 40 / 12.0, rect.Width * rect.Height, 6);
        }
    }
}
