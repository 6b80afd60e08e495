// Stand-in for the cloud server: a small replacement for the API routes that src/CloudClient.cs
// and src/UploadQueue.cs call, listening on 127.0.0.1 for local runs. It keeps its data in the
// data folder, read at start and written after each request that changes it.
// Usage: dotnet CloudStub.dll <port> <data folder>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LedMirror;

public static class Program
{
    const int PageSize = 2;
    static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Account> sessions = new();
    static string data = "";

    public static async Task Main(string[] args)
    {
        foreach (var item in JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!.AsArray())
        {
            var account = new Account(Text(item!, "id"), Text(item!, "email"), Text(item!, "password"));
            accounts[account.Email] = account;
        }
        data = Directory.CreateDirectory(args[1]).FullName;
        foreach (var account in accounts.Values)
            account.Read(Path.Combine(data, account.Id));
        string stored = Path.Combine(data, "sessions.json");
        if (File.Exists(stored))
            foreach (var (token, email) in JsonNode.Parse(File.ReadAllText(stored))!.AsObject())
                if (accounts.TryGetValue(email!.GetValue<string>(), out var account))
                    sessions[token] = account;
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
        listener.Start();
        Console.WriteLine($"Nuvem substituta em http://127.0.0.1:{args[0]}/");
        while (true)
        {
            // One request at a time, so the data needs no locks.
            var context = await listener.GetContextAsync();
            using var buffer = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(buffer);
            (int Status, JsonNode? Json, byte[]? Bytes, string Type) reply;
            try { reply = Handle(context.Request, buffer.ToArray()); }
            catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or NullReferenceException)
            {
                reply = Fail(400, "Requisição inválida.");
            }
            byte[] bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Json!.ToJsonString(Output));
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.Type;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} -> {reply.Status}");
        }
    }

    static (int, JsonNode?, byte[]?, string) Handle(HttpListenerRequest request, byte[] body)
    {
        string method = request.HttpMethod, path = request.Url!.AbsolutePath;
        if (method == "POST" && path == "/api/auth/login")
        {
            var json = JsonNode.Parse(body)!;
            if (!accounts.TryGetValue(Text(json, "email"), out var found) || found.Password != Text(json, "password"))
                return Fail(401, "E-mail ou senha incorretos.");
            string token = Hex();
            sessions[token] = found;
            WriteSessions();
            return Ok(new JsonObject { ["token"] = token, ["user"] = new JsonObject { ["id"] = found.Id, ["email"] = found.Email } });
        }
        string auth = request.Headers["Authorization"] ?? "";
        string bearer = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";
        if (method == "POST" && path == "/api/auth/logout")
        {
            if (sessions.Remove(bearer))
                WriteSessions();
            return Ok(new JsonObject());
        }
        var parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length < 3 || parts[0] != "api" || parts[1] != "device")
            return Fail(404, "Rota não encontrada.");
        if (!sessions.TryGetValue(bearer, out var account))
            return Fail(401, "Sessão expirada. Entre novamente.");
        var reply = Device(account, method, parts[2..], request, body);
        // A change is written as soon as it is made, so the next start finds it.
        if (method != "GET" && reply.Item1 == 200)
            account.Write(Path.Combine(data, account.Id));
        return reply;
    }

    static (int, JsonNode?, byte[]?, string) Device(Account account, string method, string[] rest, HttpListenerRequest request, byte[] body)
    {
        switch (method, rest.Length, rest[0])
        {
            case ("GET", 1, "events"):
                return Events(account, request.QueryString["after"]);
            case ("PUT", 2, "events"):
                return Save(account, rest[1], JsonNode.Parse(body)!);
            case ("PUT", 2, "event-assets"):
                if (Convert.ToHexStringLower(SHA256.HashData(body)) != rest[1])
                    return Fail(400, "O arquivo não confere com o sha256 informado.");
                account.Assets[rest[1]] = (body, request.ContentType ?? "application/octet-stream");
                return Ok(new JsonObject { ["sha256"] = rest[1], ["bytes"] = body.Length });
            case ("GET", 2, "event-assets"):
                return account.Assets.TryGetValue(rest[1], out var asset)
                    ? (200, null, asset.Bytes, asset.Type)
                    : Fail(404, "Arquivo não encontrado.");
            case ("POST", 2, "subscription") when rest[1] == "activate":
                // Billing check: the stand-in never takes payments, so it always answers unpaid.
                return Fail(402, "Assinatura não paga. Conclua o pagamento para ativar este espelho.");
            case ("POST", 1, "albums"):
                return OpenAlbum(account, JsonNode.Parse(body)!);
            case ("POST", 3, "albums") when rest[2] == "photos":
                return AddPhoto(account, rest[1], request, body);
        }
        return Fail(404, "Rota não encontrada.");
    }

    // Pages follow insertion order; the cursor is the id of the last event sent.
    static (int, JsonNode?, byte[]?, string) Events(Account account, string? after)
    {
        int start = after is null ? 0 : account.Order.FindIndex(id => id == after) + 1;
        if (after is not null && start == 0)
            return Fail(400, "Cursor de paginação inválido.");
        var page = account.Order.Skip(start).Take(PageSize).ToList();
        bool more = start + page.Count < account.Order.Count;
        return Ok(new JsonObject
        {
            ["events"] = new JsonArray(page.Select(id => account.Events[id].DeepClone()).ToArray()),
            ["hasMore"] = more,
            ["nextCursor"] = more ? page[^1] : null
        });
    }

    static (int, JsonNode?, byte[]?, string) Save(Account account, string id, JsonNode json)
    {
        long revision = account.Events.TryGetValue(id, out var stored) ? stored["revision"]!.GetValue<long>() : 0;
        if (json["baseRevision"]!.GetValue<long>() != revision)
            return Fail(409, "Este evento foi alterado em outro lugar. Atualize a lista e tente de novo.");
        if (json["event"] is not JsonObject spec || json["assets"] is not JsonArray assets)
            return Fail(400, "Evento inválido.");
        if (assets.Any(a => a is null || !account.Assets.ContainsKey(Text(a, "sha256"))))
            return Fail(400, "Um arquivo do evento não foi enviado.");
        var record = new JsonObject { ["id"] = id, ["revision"] = revision + 1, ["event"] = spec.DeepClone(), ["assets"] = assets.DeepClone() };
        if (stored is null)
            account.Order.Add(id);
        account.Events[id] = record;
        return Ok(record.DeepClone());
    }

    // One album per event (clientId); an event the account no longer holds is gone.
    static (int, JsonNode?, byte[]?, string) OpenAlbum(Account account, JsonNode json)
    {
        string eventId = Text(json, "clientId");
        if (!account.Events.ContainsKey(eventId))
            return Fail(410, "Este evento não existe mais na nuvem.");
        if (!account.AlbumsByEvent.TryGetValue(eventId, out var album))
        {
            album = new Album(Guid.NewGuid().ToString(), "/a/" + Hex(), Text(json, "name"));
            account.Albums[album.Id] = account.AlbumsByEvent[eventId] = album;
        }
        return Ok(new JsonObject { ["id"] = album.Id, ["albumPath"] = album.Path });
    }

    static (int, JsonNode?, byte[]?, string) AddPhoto(Account account, string albumId, HttpListenerRequest request, byte[] body)
    {
        if (!account.Albums.TryGetValue(albumId, out var album))
            return Fail(404, "Álbum não encontrado.");
        string key = request.Headers["x-photo-key"] ?? "";
        if (key.Length == 0 || body.Length < 2 || body[0] != 0xFF || body[1] != 0xD8)
            return Fail(400, "Envie uma foto JPEG com o cabeçalho x-photo-key.");
        if (!album.Photos.TryGetValue(key, out var photo))
            album.Photos[key] = photo = ("/p/" + Hex(), request.Headers["x-photo-kind"] ?? "photo", body);
        return Ok(new JsonObject { ["photoPath"] = photo.Path });
    }

    static void WriteSessions() =>
        Replace(Path.Combine(data, "sessions.json"),
            Encoding.UTF8.GetBytes(new JsonObject(sessions.Select(s => KeyValuePair.Create(s.Key, (JsonNode?)s.Value.Email))).ToJsonString()));

    // Written beside the file and moved over it, so a stop mid-write leaves no half file.
    internal static void Replace(string file, byte[] bytes)
    {
        File.WriteAllBytes(file + ".tmp", bytes);
        File.Move(file + ".tmp", file, true);
    }

    internal static string Text(JsonNode node, string key) => node[key]?.GetValue<string>() ?? "";

    static string Hex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    static (int, JsonNode?, byte[]?, string) Ok(JsonNode json) => (200, json, null, "application/json; charset=utf-8");

    static (int, JsonNode?, byte[]?, string) Fail(int status, string message) =>
        (status, new JsonObject { ["error"] = message }, null, "application/json; charset=utf-8");
}
