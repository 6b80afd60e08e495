namespace LedMirror;

using System.Text.Json;
using System.Text.Json.Nodes;

/// Tolerant JsonNode accessors: values may be absent or typed as different JSON numbers.
public static class JsonModel
{
    /// <summary>
    /// Throws if the key holds a non-string JSON value; only absence or null falls back.
    /// </summary>
    public static string Text(this JsonNode n, string key, string fallback = "") => n?[key]?.GetValue<string>() ?? fallback;
    /// <summary>
    /// Non-finite doubles and floats are rejected, so NaN or infinity yields the fallback rather
    /// than poisoning layout math.
    /// </summary>
    public static double Number(this JsonNode n, string key, double fallback = 0) =>
        n?[key] is JsonValue v
            ? v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d :
              v.TryGetValue<int>(out var i) ? i :
              v.TryGetValue<long>(out var l) ? l :
              v.TryGetValue<decimal>(out var m) ? (double)m :
              v.TryGetValue<float>(out var f) && float.IsFinite(f) ? f : fallback
            : fallback;
    public static JsonArray Layouts(JsonObject e) => (JsonArray)e["layouts"]!;

    /// Booths before multi-layout support (and the legacy fallback of the machine mirror
    /// stores) have one flat design: wrap it into its own layout, once, so every event is
    /// addressable by the same editor path.
    public static void Normalize(JsonObject e)
    {
        // Idempotent: an event that already has a layouts array is left untouched, so calling this
        // on every parse is harmless.
        if (e["layouts"] is JsonArray) return;
        // Parts are deep-cloned because a JsonNode can have only one parent; the flat fields stay
        // in place on the event.
        e["layouts"] = new JsonArray(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["name"] = "Layout 1",
            ["background"] = e["background"]?.DeepClone(),
            ["slots"] = e["slots"]?.DeepClone() ?? new JsonArray(),
            ["layerOrder"] = e["layerOrder"]?.DeepClone(),
            ["paper"] = Paper(1200, 1800, "4x6")
        });
    }

    public static JsonObject Paper(int w, int h, string preset) =>
        new() { ["widthPixels"] = w, ["heightPixels"] = h, ["preset"] = preset };

    public static JsonObject NewLayout(string name) => new()
    {
        ["id"] = Guid.NewGuid().ToString(),
        ["name"] = name,
        ["slots"] = new JsonArray(NewSlot()),
        ["paper"] = Paper(1200, 1800, "4x6")
    };

    public static JsonObject NewSlot() => new()
    {
        ["id"] = Guid.NewGuid().ToString(),
        ["x"] = .1,
        ["y"] = .12,
        ["size"] = .8,
        ["height"] = .8
    };

    /// <summary>
    /// The event id is upper-cased, while layout and slot ids stay lower-case.
    /// </summary>
    public static JsonObject NewEvent() => new()
    {
        ["id"] = Guid.NewGuid().ToString().ToUpperInvariant(),
        ["name"] = "Novo evento",
        ["kind"] = "Totem fotográfico",
        ["layouts"] = new JsonArray(NewLayout("Layout 1")),
        ["firstPhotoSeconds"] = 3,
        ["otherPhotosSeconds"] = 3,
        ["createdAt"] = CreatedNow()
    };

    /// Seconds of the app's reference epoch (2001-01-01 UTC), fractions kept to the
    /// millisecond so events created close together still order distinctly.
    public static double CreatedNow() => Math.Round((DateTime.UtcNow - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 3);
}

/// A machine's synced event: spec object plus logo assets and its cloud revision.
public sealed record EventRecord(string Id, long Revision, JsonObject Event, JsonArray Assets)
{
    public override string ToString() => Event.Text("name");

    /// Newest first by `createdAt`; events without one go last, and ties keep their input order.
    public static List<EventRecord> InCreationOrder(IEnumerable<EventRecord> events) =>
        events.Select((e, i) => (e, i)).OrderByDescending(x => JsonModel.Number(x.e.Event, "createdAt", double.NegativeInfinity))
            .ThenBy(x => x.i).Select(x => x.e).ToList();

    /// <summary>
    /// The spec is cloned before normalizing so the incoming DTO is never mutated.
    /// </summary>
    public static EventRecord Parse(JsonObject dto)
    {
        var spec = (JsonObject)dto["event"]!.DeepClone();
        JsonModel.Normalize(spec);
        // A missing id becomes an empty string and a missing revision becomes 0.
        return new(JsonModel.Text(dto, "id"), (long)JsonModel.Number(dto, "revision"), spec,
            (JsonArray)(dto["assets"]?.DeepClone() ?? new JsonArray()));
    }
}
