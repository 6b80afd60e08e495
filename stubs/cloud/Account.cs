// Stand-in for the cloud server: one signed-in account's data, kept in memory and in its folder.
using System.Text;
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

    // The folder holds state.json (events in order, asset types, albums by event) beside assets/
    // and photos/, whose files are named by the asset's sha256 and the photo path's key.
    public void Read(string folder)
    {
        string file = Path.Combine(folder, "state.json");
        if (!File.Exists(file))
            return;
        var state = JsonNode.Parse(File.ReadAllText(file))!;
        foreach (var record in state["events"]!.AsArray())
        {
            string eventId = Program.Text(record!, "id");
            Order.Add(eventId);
            Events[eventId] = record!.DeepClone().AsObject();
        }
        foreach (var (sha, type) in state["assets"]!.AsObject())
            Assets[sha] = (File.ReadAllBytes(Path.Combine(folder, "assets", sha)), type!.GetValue<string>());
        foreach (var (eventId, item) in state["albums"]!.AsObject())
        {
            var album = new Album(Program.Text(item!, "id"), Program.Text(item!, "path"), Program.Text(item!, "name"));
            foreach (var photo in item!["photos"]!.AsArray())
            {
                string path = Program.Text(photo!, "path");
                album.Photos[Program.Text(photo!, "key")] = (path, Program.Text(photo!, "kind"), File.ReadAllBytes(PhotoFile(folder, path)));
            }
            Albums[album.Id] = AlbumsByEvent[eventId] = album;
        }
    }

    // Bytes are written once, when their file is not there yet; state.json is written whole.
    public void Write(string folder)
    {
        foreach (var (sha, asset) in Assets)
            Keep(Path.Combine(folder, "assets", sha), asset.Bytes);
        foreach (var photo in Albums.Values.SelectMany(album => album.Photos.Values))
            Keep(PhotoFile(folder, photo.Path), photo.Bytes);
        var state = new JsonObject
        {
            ["events"] = new JsonArray(Order.Select(eventId => Events[eventId].DeepClone()).ToArray()),
            ["assets"] = new JsonObject(Assets.Select(a => KeyValuePair.Create(a.Key, (JsonNode?)a.Value.Type))),
            ["albums"] = new JsonObject(AlbumsByEvent.Select(a => KeyValuePair.Create(a.Key, (JsonNode?)new JsonObject
            {
                ["id"] = a.Value.Id,
                ["path"] = a.Value.Path,
                ["name"] = a.Value.Name,
                ["photos"] = new JsonArray(a.Value.Photos.Select(p => (JsonNode?)new JsonObject
                {
                    ["key"] = p.Key, ["path"] = p.Value.Path, ["kind"] = p.Value.Kind
                }).ToArray())
            })))
        };
        Directory.CreateDirectory(folder);
        Program.Replace(Path.Combine(folder, "state.json"), Encoding.UTF8.GetBytes(state.ToJsonString()));
    }

    // A photo path is "/p/" and its key.
    static string PhotoFile(string folder, string path) => Path.Combine(folder, "photos", path[3..]);

    static void Keep(string file, byte[] bytes)
    {
        if (File.Exists(file))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Program.Replace(file, bytes);
    }
}
