using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace LedMirror.Tests;

/// <summary>
/// Test stand-in for the cloud: answers by "METHOD /path?query" (host ignored), records every
/// request with its body, and 404s anything it has no answer for.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    public sealed record Sent(string Key, HttpRequestMessage Message, byte[] Body)
    {
        public JsonNode Json => JsonNode.Parse(Encoding.UTF8.GetString(Body))!;
        public string Header(string name) => Message.Headers.GetValues(name).Single();
    }

    readonly Dictionary<string, Func<Sent, HttpResponseMessage>> routes = new();
    public List<Sent> Requests { get; } = new();
    /// <summary>Awaited before every answer, so a test can hold a request open.</summary>
    public Task Hold { get; set; } = Task.CompletedTask;

    public void On(string key, Func<Sent, HttpResponseMessage> answer) => routes[key] = answer;
    public void On(string key, string json, HttpStatusCode status = HttpStatusCode.OK) => On(key, _ => Json(json, status));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>A client signed in under a fresh account id, so each test has its own Store folder.</summary>
    public CloudClient Client() => new(new LoginSession(Guid.NewGuid().ToString(), "ana@festa.com", new string('a', 64)), this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sent = new Sent(request.Method + " " + request.RequestUri!.PathAndQuery, request, request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync());
        lock (Requests) Requests.Add(sent);
        await Hold;
        return routes.TryGetValue(sent.Key, out var answer) ? answer(sent) : Json("{}", HttpStatusCode.NotFound);
    }
}
