/*
 * GuestFlow steps return true only for a move allowed from the current page: Start, layout
 * selection, Camera, capture, Result, then Done back to Home.
 */
using LedMirror;

namespace LedMirror.Tests;

public class GuestFlowTests
{
    [Fact]
    public void GuestSessionGoesRoundFromHomeBackToHome()
    {
        var flow = new GuestFlow();
        // Selecting before Start is refused.
        Assert.False(flow.SelectLayout(0, 2));
        Assert.True(flow.Start());
        // The index must be below the layout count: 2 of 2 is refused.
        Assert.False(flow.SelectLayout(2, 2));
        Assert.True(flow.SelectLayout(1, 2));
        Assert.Equal(GuestPage.Camera, flow.Page);
        Assert.True(flow.BeginCapture());
        // Back is refused while a capture is running.
        Assert.False(flow.Back());
        Assert.True(flow.FinishCapture());
        Assert.Equal(GuestPage.Result, flow.Page);
        Assert.True(flow.Done());
        Assert.Equal(GuestPage.Home, flow.Page);
        // Done keeps the chosen layout index.
        Assert.Equal(1, flow.LayoutIndex);
    }

    [Fact]
    public void AFailedCaptureReturnsToTheCameraAndBackStepsOutToHome()
    {
        var flow = new GuestFlow();
        flow.Start();
        flow.SelectLayout(0, 1);
        flow.BeginCapture();
        Assert.True(flow.FailCapture());
        Assert.Equal(GuestPage.Camera, flow.Page);
        // With no capture running, FinishCapture is refused.
        Assert.False(flow.FinishCapture());
        Assert.True(flow.Back());
        // Two Back steps lead from Camera to Home, where Back is refused.
        Assert.True(flow.Back());
        Assert.Equal(GuestPage.Home, flow.Page);
        Assert.False(flow.Back());
    }
}
