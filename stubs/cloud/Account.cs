// Stand-in for the cloud server: one signed-in account's data, kept in memory.
using System.Text.Json.Nodes;

namespace LedMirror;

public sealed class Account(string id, string email, string password)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string Password { get; } = password;
    // Stored {id, revision, event, assets} by event id; Order keeps insertion order for paging.
    public Dictionary<string, JsonObject> Events { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Order { get; } = new();
    public Dictionary<string, (byte[] Bytes, string Type)> Assets { get; } = new();
    public Dictionary<string, Album> Albums { get; } = new();
    public Dictionary<string, Album> AlbumsByEvent { get; } = new(StringComparer.OrdinalIgnoreCase);
}
