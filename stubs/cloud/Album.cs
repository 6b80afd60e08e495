// Stand-in for the cloud server: an event's photo album, kept by its Account.
namespace LedMirror;

public sealed class Album(string id, string path, string name)
{
    public string Id { get; } = id;
    public string Path { get; } = path;
    public string Name { get; } = name;
    // Photos by x-photo-key, so a repeated upload keeps the first one.
    public Dictionary<string, (string Path, string Kind, byte[] Bytes)> Photos { get; } = new();
}
