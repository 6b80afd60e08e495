/*
 * UploadQueue.Sync uploads the signed-in owner's pending jobs: it creates an album for the event,
 * sends the originals and then the montage, and writes the outcome back to the job's capture.json.
 * Cloud sets FakeServer's answers, with album creation for one event failing on demand. The tests
 * check request order and headers, how a Gone refusal differs from other errors, and that a Sync
 * started while another runs does nothing.
 */
using System.Net;
using System.Text.Json;

namespace LedMirror.Tests;

public class UploadQueueTests
{
    /// <summary>
    /// Album and photo paths in share-link form, distinct so the job can be seen to keep the
    /// montage's path.
    /// </summary>
    static readonly string AlbumPath = "/a/" + new string('1', 64), PhotoPath = "/p/" + new string('2', 64), MontagePath = "/p/" + new string('3', 64);

    /// <summary>A finished session on disk, as CaptureForm leaves it: two photos and the montage.</summary>
    static string Job(string owner, string eventId, string sessionId)
    {
        // Two originals and a montage named in capture.json, each written as three bytes.
        var job = new CaptureJob { Owner = owner, EventId = eventId, EventName = "Festa " + eventId, SessionId = sessionId, Originals = { "foto-0.jpg", "foto-1.jpg" }, Composition = "montagem.jpg" };
        string dir = Store.NewJob(job);
        foreach (string file in job.Originals.Append(job.Composition)) Store.Atomic(Store.SafeFile(dir, file), [1, 2, 3]);
        return dir;
    }

    /// <summary>
    /// Reads capture.json straight from disk to see what Sync wrote back.
    /// </summary>
    static CaptureJob Load(string dir) => JsonSerializer.Deserialize<CaptureJob>(File.ReadAllBytes(Path.Combine(dir, "capture.json")))!;

    static FakeServer Cloud(string? failing = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        var server = new FakeServer();
        // Album creation answers with id "alb-" plus the client id, unless that client id is the
        // failing one.
        server.On("POST /api/device/albums", r => r.Json.Text("clientId") == failing
            ? FakeServer.Json("""{"error":"Evento encerrado."}""", status)
            : FakeServer.Json($$"""{"id":"alb-{{r.Json.Text("clientId")}}","albumPath":"{{AlbumPath}}"}"""));
        foreach (string id in new[] { "E1", "E2" })
            server.On($"POST /api/device/albums/alb-{id}/photos", r => FakeServer.Json($$"""{"photoPath":"{{(r.Header("x-photo-kind") == "composition" ? MontagePath : PhotoPath)}}"}"""));
        return server;
    }

    [Fact]
    public async Task SyncSendsAlbumPhotosAndMontageThenCompletesTheJob()
    {
        var server = Cloud();
        using var api = server.Client();
        string dir = Job(api.Session.Owner, "E1", "20250101-120000-000-aaaaaaaa");
        // Sync returns the number of jobs it completed.
        Assert.Equal(1, await new UploadQueue().Sync(api));
        var album = server.Requests[0];
        // The album is keyed by the event id, named after the event, of kind booth.
        Assert.Equal(("E1", "Festa E1", "booth"), (album.Json.Text("clientId"), album.Json.Text("name"), album.Json.Text("kind")));
        var photos = server.Requests.Skip(1).ToList();
        // Originals go first in order, then the montage, each named by x-photo-key.
        Assert.Equal(new[] { "foto-0.jpg/photo", "foto-1.jpg/photo", "montagem.jpg/composition" }, photos.Select(r => r.Header("x-photo-key") + "/" + r.Header("x-photo-kind")));
        Assert.All(photos, r => Assert.Equal(new byte[] { 1, 2, 3 }, r.Body));
        var job = Load(dir);
        Assert.Equal(new[] { "foto-0.jpg", "foto-1.jpg", "montagem.jpg" }, job.Uploaded);
        // The job keeps the album path and the montage's photo path, not an original's.
        Assert.Equal((true, AlbumPath, MontagePath), (job.Complete, job.AlbumPath, job.PhotoPath));
        // A completed job drops out of the pending list.
        Assert.Empty(Store.Jobs(api.Session.Owner));
    }

    [Theory]
    [InlineData(HttpStatusCode.Gone)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public async Task OnlyGoneBlocksAJobAndLetsTheRestGoOn(HttpStatusCode status)
    {
        // Album creation fails for E1 only, with the given status.
        using var api = Cloud("E1", status).Client();
        string first = Job(api.Session.Owner, "E1", "20250101-120000-000-aaaaaaaa"), second = Job(api.Session.Owner, "E2", "20250101-120500-000-bbbbbbbb");
        var queue = new UploadQueue();
        // Gone blocks E1 and Sync goes on to complete E2; any other failure propagates as
        // ApiException and E2 stays incomplete.
        if (status == HttpStatusCode.Gone) Assert.Equal(1, await queue.Sync(api));
        else Assert.Equal(status, (await Assert.ThrowsAsync<ApiException>(() => queue.Sync(api))).Status);
        var failed = Load(first);
        // Both cases record the error message, but only Gone marks the job blocked.
        Assert.Equal((status == HttpStatusCode.Gone, false, "Evento encerrado."), (failed.Blocked, failed.Complete, failed.LastError));
        Assert.Equal(status == HttpStatusCode.Gone, Load(second).Complete);
        // Blocked and complete jobs leave the list, so Gone leaves none; after a 500 both remain.
        Assert.Equal(status == HttpStatusCode.Gone ? 0 : 2, Store.Jobs(api.Session.Owner).Count);
    }

    [Fact]
    public async Task ASecondSyncWhileOneRunsReturnsAtOnce()
    {
        var server = Cloud();
        var release = new TaskCompletionSource<bool>();
        // Every answer waits on release, so the first Sync stays in flight.
        server.Hold = release.Task;
        using var api = server.Client();
        Job(api.Session.Owner, "E1", "20250101-120000-000-aaaaaaaa");
        var queue = new UploadQueue();
        var running = queue.Sync(api);
        // The second call returns 0 at once instead of waiting or sending the same job.
        Assert.Equal(0, await queue.Sync(api));
        release.SetResult(true);
        Assert.Equal(1, await running);
        // Album plus three photos: the job was sent once.
        Assert.Equal(4, server.Requests.Count);
    }
}
