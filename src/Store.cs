using System.Security.Cryptography;
using System.Text.Json;

namespace LedMirror;

/// <summary>
/// The machine's local data: device id, stored sign-in, settings, asset cache and guest sessions,
/// all under Root.
/// </summary>
public static class Store
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LedMirror");

    /// <summary>
    /// Made on first use and kept, so the cloud sees the same device across sign-ins.
    /// </summary>
    public static string DeviceId
    {
        get
        {
            string file = Path.Combine(Root, "device-id");
            try { if (File.ReadAllText(file).Trim() is { Length: > 0 } id) return id; }
            catch (IOException) { }
            string made = Guid.NewGuid().ToString();
            Atomic(file, System.Text.Encoding.UTF8.GetBytes(made));
            return made;
        }
    }

    public static string OwnerRoot(string owner) => Path.Combine(Root, "accounts", owner);

    public static string Sha(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Writes beside the file and then replaces it, so a crash never leaves half a file.
    /// </summary>
    public static void Atomic(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        string temporary = file + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        if (File.Exists(file)) File.Replace(temporary, file, null);
        else File.Move(temporary, file);
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static void Json<T>(string path, T value) => Atomic(path, JsonSerializer.SerializeToUtf8Bytes(value, Indented));

    static string SessionFile => Path.Combine(Root, "session.json");

    public static LoginSession? Session()
    {
        try { return JsonSerializer.Deserialize<LoginSession>(File.ReadAllBytes(SessionFile)); }
        catch { return null; }
    }

    public static void SaveSession(LoginSession session) => Json(SessionFile, session);

    public static void ForgetSession() => File.Delete(SessionFile);

    static string EventRoot(string owner, string eventId) => Path.Combine(OwnerRoot(owner), "events", eventId);

    /// <summary>
    /// A new folder for one guest session, with its capture.json already written.
    /// </summary>
    public static string NewJob(CaptureJob job)
    {
        string dir = Path.Combine(EventRoot(job.Owner, job.EventId), job.SessionId);
        SaveJob(dir, job);
        return dir;
    }

    public static void SaveJob(string dir, CaptureJob job) => Json(Path.Combine(dir, "capture.json"), job);

    /// <summary>
    /// The path of a file name read from capture.json; anything but a plain name inside dir is
    /// refused.
    /// </summary>
    public static string SafeFile(string dir, string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || Path.GetFileName(name) != name || name!.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('\\'))
            throw new IOException("Nome de arquivo inválido na sessão.");
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// Every readable job below the folder with its own folder, oldest first.
    /// </summary>
    static List<(string dir, CaptureJob job)> AllJobs(string folder)
    {
        var jobs = new List<(string dir, CaptureJob job)>();
        if (!Directory.Exists(folder)) return jobs;
        foreach (string file in Directory.GetFiles(folder, "capture.json", SearchOption.AllDirectories))
        {
            try { if (JsonSerializer.Deserialize<CaptureJob>(File.ReadAllBytes(file)) is { } job) jobs.Add((Path.GetDirectoryName(file)!, job)); }
            catch { }
        }
        return jobs.OrderBy(j => j.job.SessionId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Finished montages that still have to be sent: neither complete nor blocked.
    /// </summary>
    public static List<(string dir, CaptureJob job)> Jobs(string owner) =>
        AllJobs(Path.Combine(OwnerRoot(owner), "events")).Where(j => !string.IsNullOrEmpty(j.job.Composition) && !j.job.Complete && !j.job.Blocked).ToList();

    /// <summary>
    /// Full paths of the event's saved montages, newest first.
    /// </summary>
    public static List<string> Montages(string owner, string eventId) =>
        Enumerable.Reverse(AllJobs(EventRoot(owner, eventId))).Where(j => !string.IsNullOrEmpty(j.job.Composition))
            .Select(j => SafeFile(j.dir, j.job.Composition)).Where(File.Exists).ToList();
}
