/*
 * SlotShape keeps slot aspect ratios in bounds, builds a width and height from size and aspect,
 * and says whether a screen's aspect should replace a saved one.
 */
namespace LedMirror.Tests;

public class SlotShapeTests
{
    /// <summary>
    /// The aspect is held to 0.3 to 3.5; 0 and infinity fall back to 16/9.
    /// </summary>
    [Theory]
    [InlineData(1.5, 1.5)]
    [InlineData(0.1, 0.3)]
    [InlineData(9, 3.5)]
    [InlineData(0, 16.0 / 9)]
    [InlineData(double.PositiveInfinity, 16.0 / 9)]
    public void ClampHoldsTheAspectBetweenLimits(double aspect, double expected) => Assert.Equal(expected, SlotShape.Clamp(aspect), 12);

    /// <summary>
    /// Width is clamped to 0.01 to 1 and height is width over the clamped aspect: 3 becomes 1, so 1
    /// / 2 = 0.5; 0 becomes 0.01 and 0.1 becomes 0.3.
    /// </summary>
    [Theory]
    [InlineData(0.5, 2, 0.5, 0.25)]
    [InlineData(3, 2, 1, 0.5)]
    [InlineData(0, 0.1, 0.01, 0.01 / 0.3)]
    public void FromWidthClampsSizeAndAspect(double size, double aspect, double width, double height)
    {
        var shape = SlotShape.FromWidth(size, aspect);
        Assert.Equal(width, shape.width, 9);
        Assert.Equal(height, shape.height, 9);
    }

    /// <summary>
    /// 1920/1080 is about 1.77778: 1.7678 lies 0.00998 below and yields null, 1.7878 lies 0.01002
    /// above and yields the screen aspect; 100/1000 = 0.1 is clamped to 0.3; a zero side yields
    /// null.
    /// </summary>
    [Theory]
    [InlineData(1.7678, 1920, 1080, null)]
    [InlineData(1.7878, 1920, 1080, 1.777777778)]
    [InlineData(1.0, 100, 1000, 0.3)]
    [InlineData(1.0, 0, 1080, null)]
    [InlineData(1.0, 1920, 0, null)]
    public void RememberGivesANewAspectOnlyBeyondTheMargin(double saved, int width, int height, double? expected) =>
        Assert.Equal(expected, SlotShape.Remember(saved, width, height) is { } aspect ? Math.Round(aspect, 9) : (double?)null);
}
