/*
 * DisplayRotation.CanvasTurn gives the degrees to turn the canvas from the wanted orientation
 * (null for none), a flipped flag and the screen size.
 */
namespace LedMirror.Tests;

public class DisplayRotationTests
{
    /// <summary>
    /// Shape already right, or nothing wanted: 0; portrait wanted on landscape: 90, or 270 flipped;
    /// landscape wanted on portrait: 270, or 90 flipped.
    /// </summary>
    [Theory]
    [InlineData(null, false, 1920, 1080, 0)]
    [InlineData(null, true, 1080, 1920, 0)]
    [InlineData(false, false, 1920, 1080, 0)]
    [InlineData(true, false, 1080, 1920, 0)]
    [InlineData(true, false, 1920, 1080, 90)]
    [InlineData(true, true, 1920, 1080, 270)]
    [InlineData(false, false, 1080, 1920, 270)]
    [InlineData(false, true, 1080, 1920, 90)]
    public void CanvasTurnsOnlyWhenTheScreenShapeDiffersFromTheWantedOne(bool? vertical, bool flipped, int width, int height, int degrees) =>
        Assert.Equal(degrees, DisplayRotation.CanvasTurn(vertical, flipped, width, height));
}
