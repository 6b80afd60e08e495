/*
 * Drives GuestCanvas's protected paint, click and key handlers by reflection with no window shown.
 * Painting into a bitmap fills the private hits list, and a click at the centre of a layout's hit
 * box, mapped through the turn, must raise that layout's action, with Escape then raising
 * Settings.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using LedMirror;

namespace LedMirror.Tests;

public class GuestCanvasTests
{
    /// <summary>
    /// Finds a non-public instance method by name and calls it with its single event argument.
    /// </summary>
    static object? Call(GuestCanvas canvas, string method, EventArgs args) =>
        typeof(GuestCanvas).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(canvas, new object[] { args });

    static GuestCanvas Canvas(GuestFlow flow, int turn)
    {
        var spec = JsonModel.NewEvent();
        JsonModel.Layouts(spec).Add(JsonModel.NewLayout("Layout 2"));
        // A second layout makes index 1 selectable; Turn and the 1200×800 size fix the geometry
        // the hit boxes are drawn in.
        return new GuestCanvas(flow, new EventRecord(spec.Text("id"), 1, spec, new JsonArray())) { Touch = true, Turn = turn, Size = new Size(1200, 800) };
    }

    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    public void ClickOnADrawnLayoutRaisesItsActionAndIndexWhateverTheTurn(int turn)
    {
        var flow = new GuestFlow();
        flow.Start();
        using var canvas = Canvas(flow, turn);
        var raised = new List<(GuestAction, int)>();
        canvas.ActionRequested += (action, index) => raised.Add((action, index));
        using var bitmap = new Bitmap(1200, 800);
        // Painting must come first, since it fills the hits read next.
        using (var g = Graphics.FromImage(bitmap)) Call(canvas, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 1200, 800)));
        var hits = (List<GuestHit>)typeof(GuestCanvas).GetField("hits", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(canvas)!;
        var box = hits.Last(h => h.Action == GuestAction.SelectLayout && h.Index == 1).Bounds;
        float x = box.X + box.Width / 2, y = box.Y + box.Height / 2;
        // Turn 90 shows the drawing turned clockwise, so the drawn point sits at (width - y, x).
        var point = turn == 90 ? new Point((int)(1200 - y), (int)x) : new Point((int)x, (int)y);
        Call(canvas, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
        // Escape raises Settings with index -1.
        Call(canvas, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal(new[] { (GuestAction.SelectLayout, 1), (GuestAction.Settings, -1) }, raised);
    }
}
