/*
 * Tests JsonModel helpers: Number reads a numeric field or returns a fallback, and Normalize wraps
 * a flat design into a single layout once.
 */
using System.Text.Json.Nodes;

namespace LedMirror.Tests;

public class JsonModelTests
{
    [Fact]
    public void NumberReadsAnyNumberTypeAndFallsBackOnTheRest()
    {
        var values = new JsonObject { ["int"] = 3, ["long"] = 4L, ["decimal"] = 2.5m, ["float"] = 1.5f, ["nan"] = double.NaN, ["inf"] = float.PositiveInfinity, ["text"] = "7", ["null"] = null, ["parsed"] = JsonNode.Parse("2.25") };
        // Numbers of any CLR type read as double; NaN, infinity, the text "7", null and a missing
        // key give the fallback -1.
        Assert.Equal(new[] { 3, 4, 2.5, 1.5, -1, -1, -1, -1, 2.25, -1 }, new[] { "int", "long", "decimal", "float", "nan", "inf", "text", "null", "parsed", "missing" }.Select(k => values.Number(k, -1)));
    }

    [Fact]
    public void NormalizeWrapsAFlatDesignIntoOneLayoutOnce()
    {
        var flat = JsonNode.Parse("""{"background":"E/media/fundo.png","slots":[{"id":"s1"}],"layerOrder":["photo:s1","background"]}""")!.AsObject();
        JsonModel.Normalize(flat);
        var layout = Assert.Single(JsonModel.Layouts(flat))!;
        // The new layout copies background, slots and layerOrder, is named "Layout 1", and gets
        // 1200×1800 "4x6" paper plus a GUID id.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"name":"Layout 1","background":"E/media/fundo.png","slots":[{"id":"s1"}],"layerOrder":["photo:s1","background"],"paper":{"widthPixels":1200,"heightPixels":1800,"preset":"4x6"}}"""), WithoutId(layout)));
        // The top-level fields stay in place.
        Assert.Equal("E/media/fundo.png", flat.Text("background"));
        JsonModel.Normalize(flat);
        // A second Normalize keeps the same layout object rather than wrapping again.
        Assert.Same(layout, Assert.Single(JsonModel.Layouts(flat)));
    }

    static JsonNode WithoutId(JsonNode layout)
    {
        // Works on a clone so the layout under test keeps its id.
        var copy = layout.DeepClone().AsObject();
        Assert.True(Guid.TryParse(copy.Text("id"), out _));
        copy.Remove("id");
        return copy;
    }
}
