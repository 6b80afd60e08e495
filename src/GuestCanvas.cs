namespace LedMirror;

// PLACEHOLDER so the build passes; the GuestCanvas helper replaces this whole file.
public sealed class GuestCanvas : Control
{
    public GuestCanvas(GuestFlow flow, EventRecord record) { }
    public bool Touch { get; set; }
    public bool FillCamera { get; set; }
    public Func<Shortcut, int> KeyOf { get; set; } = s => Shortcuts.Defaults[s];
    public int Turn { get; set; }
    public event Action<GuestAction, int>? ActionRequested;
    public event Action<int>? KeyRecorded;
    public string Message { get; set; } = "";
    public string? PrintStatus { get; set; }
    public string? WaitMessage { get; set; }
    public int PhotoNumber { get; set; }
    public int PhotoCount { get; set; }
    public float? PhotoShape { get; set; }
    public int? Countdown { get; set; }
    public MirrorShow? Animation { get; set; }
    public Bitmap? Result { get; set; }
    public Bitmap? ShareQr { get; set; }
    public bool ShowShare { get; set; }
    public int? Copies { get; set; }
    public bool GalleryOpen { get; set; }
    public Bitmap? GalleryImage { get; set; }
    public int GalleryIndex { get; set; }
    public int GalleryCount { get; set; }
    public List<Bitmap?> LayoutImages { get; } = new();
    public List<Bitmap> History { get; } = new();
    public int HistoryCount { get; set; }
    public OperatorPanel? Panel { get; set; }
    public bool Recording { get; set; }
    public Bitmap? Frame { get; private set; }
    public void SetFrame(Bitmap bitmap) { Frame?.Dispose(); Frame = bitmap; }
    public void ClearFrame() { Frame?.Dispose(); Frame = null; }
    public void ResetScroll() { }
}
