/*
 * MirrorShow times a photo session: Plan gives each shot's time, Speech the line shown at a
 * moment, Pulse an animation value, and ReviewEnd when a photo's review ends, with Montage fixing
 * the last one.
 */
namespace LedMirror.Tests;

public class MirrorShowTests
{
    /// <summary>
    /// Speech at each given time, null where nothing is said.
    /// </summary>
    static string?[] Lines(MirrorShow show, params double[] times) => times.Select(show.Speech).ToArray();

    [Fact]
    public void ThreePhotoSessionIsPlannedAndTalkedThrough()
    {
        // As CaptureForm drives it: paper known first, then plan, capture and review each photo.
        var show = new MirrorShow(3, "Festa", 0);
        show.ExpectPaper(1200f / 1800f);
        Assert.Equal(5.85, show.Plan(0, 3, 0), 9);
        Assert.Equal(new[] { null, "Preparados?", "3", "2", "1", "Sorriam!" }, Lines(show, 0.5, 1.2, 2.9, 3.9, 4.9, 5.5));
        Assert.Equal((-1f, 1f), (show.Pulse(1.2), show.Pulse(5.5)));
        show.Capture(0, 5.85, 1.5f);
        Assert.Equal(new[] { null, "Ficou incrível!", null }, Lines(show, 6.2, 7.0, 8.3));
        // Review lasts 2.9 after capture: 5.85 + 2.9 = 8.75.
        Assert.Equal(8.75, show.ReviewEnd(0), 9);
        // Later shots come 4.75 after the previous review ends: 8.75 + 4.75 = 13.5.
        Assert.Equal(13.5, show.Plan(1, 3, 8.75), 9);
        show.Capture(1, 13.5, 1.5f);
        Assert.Equal(new[] { "Agora uma careta!", "Que foto!" }, Lines(show, 9.0, 14.5));
        // ReviewEnd(1) is 13.5 + 2.9 = 16.4, so the third shot falls at 21.15.
        Assert.Equal(21.15, show.Plan(2, 3, show.ReviewEnd(1)), 9);
        Assert.Equal("Agora a última!", show.Speech(16.5));
        show.Capture(2, 21.15, 1.5f);
        // The last review has no end until the montage is shown.
        Assert.Equal((null, double.PositiveInfinity), (show.Speech(22.5), show.ReviewEnd(2)));
        show.Montage(new object(), 1200f / 1800f, 23);
        Assert.Equal(new[] { null, "Arrasaram!" }, Lines(show, 22.9, 23.1));
        // The montage at 23 ends the review 3.2 later.
        Assert.Equal(26.2, show.ReviewEnd(2), 9);
    }

    [Fact]
    public void APlanAfterAnUncapturedShotStartsNow()
    {
        var show = new MirrorShow(2, "Festa", 0);
        show.Plan(0, 3, 0);
        // With shot 0 never captured, shot 1 is planned from now: 10 + 4.75.
        Assert.Equal(14.75, show.Plan(1, 3, 10), 9);
        Assert.Equal("Agora a última!", show.Speech(10.1));
    }
}
