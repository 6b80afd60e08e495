/*
 * Store checks session file names and lists stored capture jobs per owner: Jobs returns the ones
 * still to upload with their folders, Montages an event's montage files.
 */
namespace LedMirror.Tests;

public class StoreTests
{
    /// <summary>
    /// SafeFile refuses blank names, dot names, any path separator and rooted paths with one
    /// IOException message.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData(" ")]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("../capture.json")]
    [InlineData("fotos/foto.jpg")]
    [InlineData("/etc/passwd")]
    [InlineData("..\\foto.jpg")]
    public void SafeFileRefusesANameThatIsNotAPlainNameInTheFolder(string? name) =>
        Assert.Equal("Nome de arquivo inválido na sessão.", Assert.Throws<IOException>(() => Store.SafeFile(Store.Root, name)).Message);

    /// <summary>
    /// Records a job with NewJob and, when a composition is named, writes a one-byte file under
    /// that name in the job folder.
    /// </summary>
    static CaptureJob Job(string owner, string eventId, string sessionId, string? composition, bool complete = false, bool blocked = false)
    {
        var job = new CaptureJob { Owner = owner, EventId = eventId, SessionId = sessionId, Composition = composition, Complete = complete, Blocked = blocked };
        string dir = Store.NewJob(job);
        if (composition != null) Store.Atomic(Path.Combine(dir, composition), [1]);
        return job;
    }

    [Fact]
    public void JobsHoldsOnlyFinishedUnsentSessionsOldestFirst()
    {
        string owner = Guid.NewGuid().ToString();
        Job(owner, "E2", "20250103", "c.jpg");
        Job(owner, "E1", "20250101", "a.jpg");
        Job(owner, "E1", "20250102", "b.jpg", complete: true);
        Job(owner, "E1", "20250104", "d.jpg", blocked: true);
        Job(owner, "E1", "20250105", null);
        Job(Guid.NewGuid().ToString(), "E1", "20250100", "x.jpg");
        // Only E2/20250103 and E1/20250101 have a montage and are neither complete, blocked nor
        // another owner's; they come ordered by session id across events.
        Assert.Equal(new[] { "20250101", "20250103" }, Store.Jobs(owner).Select(j => j.job.SessionId));
        // A job's folder is the owner root, then events, event id and session id.
        Assert.Equal(Path.Combine(Store.OwnerRoot(owner), "events", "E2", "20250103"), Store.Jobs(owner)[1].dir);
    }

    [Fact]
    public void MontagesListsTheEventsSheetsNewestFirst()
    {
        string owner = Guid.NewGuid().ToString();
        Job(owner, "E1", "20250101", "a.jpg", complete: true);
        Job(owner, "E1", "20250102", "b.jpg");
        Job(owner, "E1", "20250103", null);
        Job(owner, "E2", "20250104", "c.jpg");
        // For E1, completed jobs count too; the job without a composition and E2's are left out,
        // newest session first.
        Assert.Equal(new[] { "b.jpg", "a.jpg" }, Store.Montages(owner, "E1").Select(Path.GetFileName));
    }
}
