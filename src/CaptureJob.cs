namespace LedMirror;

/// <summary>
/// One guest session on disk, kept as capture.json beside its photos; file names are plain names
/// inside the job's folder.
/// </summary>
public sealed class CaptureJob
{
    public string Owner { get; set; } = "";
    public string EventId { get; set; } = "";
    public string EventName { get; set; } = "";
    /// <summary>
    /// Sortable by creation time, so folders and photo names keep the order they were taken in.
    /// </summary>
    public string SessionId { get; set; } = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public List<string> Originals { get; set; } = new();
    public List<string> Uploaded { get; set; } = new();
    public string? Composition { get; set; }
    public string? AlbumPath { get; set; }
    public string? PhotoPath { get; set; }
    public bool Complete { get; set; }
    public bool Blocked { get; set; }
    public string? LastError { get; set; }
}
