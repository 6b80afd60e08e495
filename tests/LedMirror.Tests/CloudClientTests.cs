/*
 * Exercises CloudClient over FakeServer, which keys each request as "METHOD /path?query", records
 * it with its body and answers 404 to unknown keys. Sign-in tests cover a first login as the
 * windows client, the logout and ios retry when the token comes back empty, and the refusals that
 * follow from bad ids, tokens or statuses. Tests that need a signed-in client take one from
 * server.Client(), which uses a fresh owner id, so each gets its own Store folder. They then check
 * route refusal, cursor paging of events, saving from a base revision, and asset upload, download
 * and caching under that owner.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace LedMirror.Tests;

public class CloudClientTests
{
    /// <summary>
    /// 64 lowercase hex characters; a login answer with this token is accepted, while the same
    /// token with one more character is refused in SignInRefusals.
    /// </summary>
    const string Native = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Two distinct ids in GUID form, so a retry that answers for UserB can be told apart from the
    /// UserA it should repeat.
    /// </summary>
    const string UserA = "6f1c2a9e-3b4d-4e5f-8a7b-9c0d1e2f3a4b", UserB = "0a1b2c3d-4e5f-4a6b-8c7d-8e9f0a1b2c3d";

    /// <summary>
    /// Three-dollar raw string: single and double braces stay literal JSON and only {{{...}}}
    /// interpolates, giving a login answer with the token and a user id.
    /// </summary>
    static string Reply(string token, string user) => $$$"""{"token":"{{{token}}}","user":{"id":"{{{user}}}","email":"ana@festa.com"}}""";

    [Fact]
    public async Task SignInReturnsTheNativeSessionAndStoreGivesItBack()
    {
        string owner = Guid.NewGuid().ToString();
        var server = new FakeServer();
        // A non-empty token on the first answer means no retry, which the Assert.Single below
        // relies on.
        server.On("POST /api/auth/login", Reply(Native, owner));
        var session = await CloudClient.Login("ana@festa.com", "segredo", server);
        Assert.Equal(new LoginSession(owner, "ana@festa.com", Native), session);
        var body = Assert.Single(server.Requests).Json;
        Assert.Equal("windows", body.Text("client"));
        // The device id sent in the login body must be Store.DeviceId.
        Assert.Equal(Store.DeviceId, body.Text("deviceId"));
        // Saving then reading the session must give back an equal LoginSession record, token
        // included.
        Store.SaveSession(session);
        Assert.Equal(session, Store.Session());
    }

    [Fact]
    public async Task EmptyTokenLogsOutThenRetriesAsIosForTheSameUser()
    {
        var server = new FakeServer();
        // One route answers by the body's client field: the windows attempt gets an empty token
        // and the ios attempt a Native token for the same UserA.
        server.On("POST /api/auth/login", r => FakeServer.Json(r.Json.Text("client") == "windows" ? Reply("", UserA) : Reply(Native, UserA)));
        server.On("POST /api/auth/logout", "{}");
        Assert.Equal(UserA, (await CloudClient.Login("ana@festa.com", "segredo", server)).Owner);
        // The empty token leads to a logout before the second login, in exactly this order and
        // with no other calls.
        Assert.Equal(new[] { "POST /api/auth/login", "POST /api/auth/logout", "POST /api/auth/login" }, server.Requests.Select(r => r.Key));
        // The logout request must carry an Origin header equal to CloudClient.Site.
        Assert.Equal(CloudClient.Site, server.Requests[1].Header("Origin"));
        Assert.Equal("ios", server.Requests[2].Json.Text("client"));
    }

    /// <summary>
    /// Cases in order: a user id "42" that is not a GUID; an empty windows token whose ios retry
    /// names UserB instead of UserA; empty tokens on both attempts; a Native token with one extra
    /// character; a 401 whose error field becomes the message; a 503 with an HTML body, which
    /// yields a generic message holding the status code.
    /// </summary>
    [Theory]
    [InlineData(200, $$$"""{"token":"{{{Native}}}","user":{"id":"42"}}""", "", "Não foi possível confirmar a conta. Entre novamente.")]
    [InlineData(200, $$$"""{"token":"","user":{"id":"{{{UserA}}}"}}""", $$$"""{"token":"{{{Native}}}","user":{"id":"{{{UserB}}}"}}""", "Não foi possível confirmar a conta. Entre novamente.")]
    [InlineData(200, $$$"""{"token":"","user":{"id":"{{{UserA}}}"}}""", $$$"""{"token":"","user":{"id":"{{{UserA}}}"}}""", "Não foi possível abrir a sessão nativa.")]
    [InlineData(200, $$$"""{"token":"{{{Native}}}X","user":{"id":"{{{UserA}}}"}}""", "", "Não foi possível abrir a sessão nativa.")]
    [InlineData(401, """{"error":"E-mail ou senha incorretos."}""", "", "E-mail ou senha incorretos.")]
    [InlineData(503, "<html>fora do ar</html>", "", "Servidor indisponível (503).")]
    public async Task SignInRefusals(int status, string windows, string ios, string message)
    {
        var server = new FakeServer();
        // Both attempts share one route, and the status applies to whichever body is sent.
        server.On("POST /api/auth/login", r => FakeServer.Json(r.Json.Text("client") == "windows" ? windows : ios, (HttpStatusCode)status));
        server.On("POST /api/auth/logout", "{}");
        // ThrowsAnyAsync because refusals come as different exception types; only the message is
        // compared in every case.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => CloudClient.Login("ana@festa.com", "segredo", server));
        Assert.Equal(message, error.Message);
        // HTTP failures must surface as ApiException carrying the server's status.
        if (status != 200) Assert.Equal((HttpStatusCode)status, Assert.IsType<ApiException>(error).Status);
    }

    /// <summary>
    /// Request refuses both the login path and the bare /api/device prefix with
    /// InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("/api/auth/login")]
    [InlineData("/api/device")]
    public async Task RequestRefusesAnyOtherRouteBeforeSending(string path)
    {
        var server = new FakeServer();
        using var api = server.Client();
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Request(HttpMethod.Get, path));
        // No recorded request proves the refusal happens before anything is sent.
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// One listed event at revision 1, its name equal to its id, with the given kind, creation time
    /// and deleted flag and no layouts.
    /// </summary>
    static string Event(string id, string kind, int createdAt, bool deleted = false) =>
        $$$"""{"id":"{{{id}}}","revision":1,"deleted":{{{(deleted ? "true" : "false")}}},"event":{"name":"{{{id}}}","kind":"{{{kind}}}","createdAt":{{{createdAt}}},"layouts":[]}}""";

    [Fact]
    public async Task EventsFollowsTheCursorDropsDeletedAndOtherKindsNewestFirst()
    {
        var server = new FakeServer();
        // Page one: A is kept, B is dropped as deleted even though it is the newest of the wanted
        // kind, and C is dropped for its other kind; hasMore with cursor "p/2" asks for a second
        // page.
        server.On("GET /api/device/events?pagination=1", $$$"""{"events":[{{{Event("A", "Totem fotográfico", 10)}}},{{{Event("B", "Totem fotográfico", 30, true)}}},{{{Event("C", "Convite", 40)}}}],"hasMore":true,"nextCursor":"p/2"}""");
        // This page is only reached if the cursor is URL-escaped, "p/2" becoming "p%2F2"; hasMore
        // false ends the paging.
        server.On("GET /api/device/events?pagination=1&after=p%2F2", $$$"""{"events":[{{{Event("D", "Totem fotográfico", 20)}}}],"hasMore":false}""");
        using var api = server.Client();
        // Newest first by createdAt: D (20) before A (10).
        Assert.Equal(new[] { "D", "A" }, EventRecord.InCreationOrder(await api.Events()).Select(e => e.Id));
        // Requests are authorized with a Bearer header made from the session token.
        Assert.Equal($"Bearer {api.Session.Token}", server.Requests[0].Message.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// An empty cursor is refused on the first page; "p2" is served again by the follow-up page, so
    /// the repeated cursor is refused rather than fetched again.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("p2")]
    public async Task EventsRefusesAnEmptyOrRepeatedCursor(string cursor)
    {
        var server = new FakeServer();
        string page = $$$"""{"events":[],"hasMore":true,"nextCursor":"{{{cursor}}}"}""";
        server.On("GET /api/device/events?pagination=1", page);
        server.On("GET /api/device/events?pagination=1&after=" + cursor, page);
        using var api = server.Client();
        // Both cases end in an IOException with the paging message; Events is passed as a method
        // group since it takes no arguments.
        Assert.Equal("Paginação inválida. Tente novamente.", (await Assert.ThrowsAsync<IOException>(api.Events)).Message);
    }

    [Fact]
    public async Task SaveSendsRevisionEventAndAssetsAndAFlatAnswerBecomesOneLayout()
    {
        var evt = JsonModel.NewEvent();
        string id = evt.Text("id");
        // One asset entry whose path sits under the event's media folder.
        var assets = new JsonArray(new JsonObject { ["path"] = id + "/media/moldura.png", ["sha256"] = Native, ["bytes"] = 7 });
        var server = new FakeServer();
        // The reply holds a flat design, background and slots at the top with no layouts, at
        // revision 8.
        server.On("PUT /api/device/events/" + id, $$$"""{"id":"{{{id}}}","revision":8,"event":{"name":"Festa","background":"{{{id}}}/media/moldura.png","slots":[{"id":"s1","x":0.2}]},"assets":[{"path":"{{{id}}}/media/moldura.png"}]}""");
        using var api = server.Client();
        var saved = await api.Save(new EventRecord(id, 7, evt, assets));
        var body = Assert.Single(server.Requests).Json;
        // The record's revision goes out as baseRevision, next to the unchanged event and assets.
        Assert.Equal(7, body.Number("baseRevision"));
        Assert.True(JsonNode.DeepEquals(evt, body["event"]));
        Assert.True(JsonNode.DeepEquals(assets, body["assets"]));
        // The result takes the server's revision 8 and its single asset.
        Assert.Equal((id, 8L, 1), (saved.Id, saved.Revision, saved.Assets.Count));
        // The flat answer is normalized into exactly one layout that carries the background and
        // slots.
        var layout = Assert.Single(JsonModel.Layouts(saved.Event))!;
        Assert.Equal(id + "/media/moldura.png", layout.Text("background"));
        Assert.Equal("s1", layout["slots"]![0]!.Text("id"));
    }

    [Fact]
    public async Task UploadedFrameDownloadsOnceAndIsThenReadFromTheCache()
    {
        // "moldura" is 7 bytes, matching the bytes field expected in the entry below.
        byte[] bytes = Encoding.UTF8.GetBytes("moldura");
        string sha = Store.Sha(bytes);
        var server = new FakeServer();
        server.On("PUT /api/device/event-assets/" + sha, "{}");
        server.On("GET /api/device/event-assets/" + sha, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        using var api = server.Client();
        // The upload source is written atomically inside the owner's folder.
        string local = Path.Combine(Store.OwnerRoot(api.Session.Owner), "moldura.png");
        Store.Atomic(local, bytes);
        // UploadAsset PUTs the raw bytes under their hash and returns the entry to keep with the
        // event: path, hash, size and content type.
        var entry = await api.UploadAsset("EVT/media/moldura.png", local, "image/png");
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse($$$"""{"path":"EVT/media/moldura.png","sha256":"{{{sha}}}","bytes":7,"contentType":"image/png"}"""), entry));
        Assert.Equal(bytes, server.Requests[0].Body);
        Assert.Equal("image/png", server.Requests[0].Message.Content!.Headers.ContentType!.MediaType);
        string file = await api.Asset(entry);
        // The download lands in the owner's assets folder, named by the hash.
        Assert.Equal(Path.Combine(Store.OwnerRoot(api.Session.Owner), "assets", sha), file);
        Assert.Equal(bytes, File.ReadAllBytes(file));
        // A second Asset call returns the cached file without a request: two requests in all, the
        // PUT and one GET.
        Assert.Equal(file, await api.Asset(entry));
        Assert.Equal(2, server.Requests.Count);
    }

    /// <summary>
    /// Cases: same length but other bytes, so the hash differs; the right bytes but a declared size
    /// of 8 for 7 served; and a sha256 value with a path prefix, refused as invalid.
    /// </summary>
    [Theory]
    [InlineData("moldurX", 7, false, "Moldura incompleta. Tente novamente.")]
    [InlineData("moldura", 8, false, "Moldura incompleta. Tente novamente.")]
    [InlineData("moldura", 7, true, "Moldura inválida.")]
    public async Task AFrameThatDoesNotMatchIsRefusedAndNotCached(string served, int declared, bool badSha, string message)
    {
        // The bad hash keeps 64 characters but begins with "../".
        string sha = badSha ? "../" + Native.Substring(3) : Store.Sha(Encoding.UTF8.GetBytes("moldura"));
        var server = new FakeServer();
        server.On("GET /api/device/event-assets/" + sha, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(served)) });
        using var api = server.Client();
        var error = await Assert.ThrowsAsync<IOException>(() => api.Asset(new JsonObject { ["sha256"] = sha, ["bytes"] = declared }));
        Assert.Equal(message, error.Message);
        // A refused asset leaves not even the assets folder behind.
        Assert.False(Directory.Exists(Path.Combine(Store.OwnerRoot(api.Session.Owner), "assets")));
    }
}
