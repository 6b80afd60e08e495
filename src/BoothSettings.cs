/*
 * Holds booth configuration persisted as JSON under Store.Root, with defaults for any value the
 * file lacks. Load never throws: any read or parse failure yields defaults, plus a camera id from
 * camera.json when that file can be read.
 */
using System.Text.Json;

namespace LedMirror;

public sealed class BoothSettings
{
    public string? CameraId { get; set; }
    public int Rotation { get; set; }
    public bool? ScreenVertical { get; set; }
    public bool ScreenFlipped { get; set; }
    public bool RotateInApp { get; set; }
    public bool CameraFill { get; set; }
    public bool Touch { get; set; }
    public bool AutoPrint { get; set; }
    public string? PrinterName { get; set; }
    public bool MirrorPreview { get; set; } = true;
    public double CameraAspect { get; set; } = 16d / 9d;
    public bool Animation { get; set; } = true;
    /// <summary>
    /// Starts as a copy of Shortcuts.Defaults, so edits leave the shared defaults untouched.
    /// </summary>
    public Dictionary<Shortcut, int> ShortcutKeys { get; set; } = Shortcuts.Defaults.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Shortcuts missing from the loaded dictionary fall back to the defaults.
    /// </summary>
    public int Key(Shortcut shortcut) => ShortcutKeys.TryGetValue(shortcut, out var key) ? key : Shortcuts.Defaults[shortcut];

    public static BoothSettings Load()
    {
        try
        {
            // A file holding JSON null deserializes to null, which also yields defaults.
            return JsonSerializer.Deserialize<BoothSettings>(File.ReadAllText(Path.Combine(Store.Root, "booth-settings.json"))) ?? new BoothSettings();
        }
        catch
        {
            var settings = new BoothSettings();
            try
            {
                settings.CameraId = JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(Store.Root, "camera.json")));
            }
            catch { }
            return settings;
        }
    }

    public void Save() => Store.Json(Path.Combine(Store.Root, "booth-settings.json"), this);
}
