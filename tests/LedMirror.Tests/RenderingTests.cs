/*
 * Rendering.Compose draws a layout's background and photos onto a sheet sized by the layout's
 * paper, refusing sizes outside its limits and shrinking to an optional maxSide; Jpeg encodes the
 * sheet. Pixels are sampled and reduced to letters to check what lies on top.
 */
using System.Text.Json.Nodes;

namespace LedMirror.Tests;

public class RenderingTests
{
    /// <summary>
    /// An 8×8 bitmap of one colour, scaled into whichever slot it fills.
    /// </summary>
    static Bitmap Solid(Color color)
    {
        var bitmap = new Bitmap(8, 8);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(color);
        return bitmap;
    }

    /// <summary>
    /// A layout with paper size, slots and layerOrder; the order defaults to JSON null.
    /// </summary>
    static JsonObject Layout(int w, int h, string slots = "[]", string order = "null") =>
        JsonNode.Parse($$"""{"paper":{"widthPixels":{{w}},"heightPixels":{{h}}},"slots":{{slots}},"layerOrder":{{order}}}""")!.AsObject();

    /// <summary>
    /// Maps a pixel to one letter; white is tested first because white also passes the red and
    /// green checks.
    /// </summary>
    static char Ink(Color c) => c.R > 200 && c.G > 200 && c.B > 200 ? 'W' : c.R > 180 ? 'R' : c.G > 100 ? 'G' : c.B > 180 ? 'B' : '?';

    [Fact]
    public void ComposePutsPhotosInTheirSlotsInLayerOrderOnTheWholePaper()
    {
        // Slot A covers (40,60)-(240,260), B (120,120)-(320,320); A is listed last so it lies on
        // top, and the background, missing from the order, comes after both.
        var layout = Layout(400, 600, """[{"id":"Slot-A","x":0.1,"y":0.1,"size":0.5,"height":0.5},{"id":"Slot-B","x":0.3,"y":0.2,"size":0.5}]""", """["photo:slot-b","nada","photo:slot-a"]""");
        // A 40×60 background, a tenth of the paper, transparent except a green band on rows 10-11,
        // which scales to about rows 100-119; (60,110) lies in slot A, so green there shows the
        // background above the photos.
        using var background = new Bitmap(40, 60);
        for (int x = 0; x < 40; x++) for (int y = 10; y < 12; y++) background.SetPixel(x, y, Color.FromArgb(0, 160, 0));
        using Bitmap red = Solid(Color.Red), blue = Solid(Color.Blue);
        // Photos follow slot order: red into A, blue into B.
        using var sheet = Rendering.Compose(layout, background, [red, blue]);
        Assert.Equal(new Size(400, 600), sheet.Size);
        var points = new[] { new Point(10, 10), new Point(60, 80), new Point(200, 200), new Point(300, 300), new Point(60, 110), new Point(300, 500) };
        // (10,10) and (300,500) are bare paper, white; (60,80) is only A; (200,200) is both, A on
        // top; (300,300) is only B; (60,110) is the band.
        Assert.Equal("WRRBGW", new string(points.Select(p => Ink(sheet.GetPixel(p.X, p.Y))).ToArray()));
        byte[] jpeg = Rendering.Jpeg(sheet);
        // 0xFF 0xD8 is the JPEG start-of-image marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        using var decoded = Image.FromStream(new MemoryStream(jpeg));
        Assert.Equal(new Size(400, 600), decoded.Size);
    }

    /// <summary>
    /// Each side must lie within 300 to 6000, and 5000×5000 is refused though both sides are in
    /// range.
    /// </summary>
    [Theory]
    [InlineData(299, 600)]
    [InlineData(600, 299)]
    [InlineData(6001, 600)]
    [InlineData(600, 6001)]
    [InlineData(5000, 5000)]
    public void ComposeRefusesPaperOutsideItsBounds(int w, int h) =>
        Assert.Equal("Dimensões de papel inválidas.", Assert.Throws<IOException>(() => Rendering.Compose(Layout(w, h), null, [])).Message);

    /// <summary>
    /// Within limits the paper is kept; 1200×1800 with maxSide 900 scales by 0.5 to 600×900.
    /// </summary>
    [Theory]
    [InlineData(300, 300, 6000, 300, 300)]
    [InlineData(6000, 4000, 6000, 6000, 4000)]
    [InlineData(1200, 1800, 900, 600, 900)]
    public void ComposeKeepsPaperWithinBoundsAndShrinksItToMaxSide(int w, int h, int maxSide, int width, int height)
    {
        using var sheet = Rendering.Compose(Layout(w, h), null, [], maxSide: maxSide);
        Assert.Equal(new Size(width, height), sheet.Size);
    }
}
