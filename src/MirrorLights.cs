/*
 * Paints a ring of LED dots just inside a w by h area, running clockwise from the top-left corner.
 * Each dot's brightness comes from the caller's level function, given the dot's place along the
 * ring (0 to 1, counted from the middle of the top edge) and its draw index. Dots brighter than
 * 0.3 get two faint halos, and the core colour fades from Dim to Hot.
 */
namespace LedMirror;

using System.Drawing.Drawing2D;

public static class MirrorLights
{
    private static readonly Color Neon = Theme.Neon, Dim = Color.FromArgb(70, 96, 60), Hot = Color.FromArgb(246, 255, 224);

    /// Animated perimeter LEDs around the rectangular LCD, visible even when it is off (like
    /// the reference: glowing dots framing the preview). `level(progress, index)` 0..1.
    public static void Draw(Sketch sk, float w, float h, float s, Func<float, int, float> level)
    {
        // Areas under 60 on either side draw nothing.
        if (w < 60 || h < 60) return;
        var inset = 15f * s; var dot = 5.5f * s;
        // For w=800, h=600, s=1: inset 15 gives a 770 by 570 inner box, pitch max(46, 42.9)=46,
        // nx=round(16.7)=17, ny=round(12.4)=12, which makes 58 dots on a 2680 perimeter.
        var pitch = Math.Max(46f * s, Math.Min(w, h) / 14f);
        var innerW = w - inset * 2; var innerH = h - inset * 2;
        var perim = 2f * (innerW + innerH);
        var nx = Math.Max(2, (int)MathF.Round(innerW / pitch));
        var ny = Math.Max(2, (int)MathF.Round(innerH / pitch));
        var n = 0;
        // The chase starts at the middle of the top edge.
        var startOffset = innerW / 2;
        // Each edge starts at its own corner and stops one step short of the next, so every corner
        // gets exactly one dot.
        var sx = innerW / nx; var sy = innerH / ny;
        var pts = new List<(PointF P, float T)>();
        for (var i = 0; i < nx; i++) pts.Add(new(new(inset + i * sx, inset), i * sx));
        for (var i = 0; i < ny; i++) pts.Add(new(new(w - inset, inset + i * sy), innerW + i * sy));
        for (var i = 0; i < nx; i++) pts.Add(new(new(w - inset - i * sx, h - inset), innerW + innerH + i * sx));
        for (var i = 0; i < ny; i++) pts.Add(new(new(inset, h - inset - i * sy), 2 * innerW + innerH + i * sy));
        foreach (var (p, t) in pts)
        {
            // C# % keeps the sign of the left operand, so perim is added before the second %. The
            // top-left dot: t=0, offset 385, perim 2680 gives (-385+2680)%2680/2680 ≈ 0.856.
            var progress = (((t - startOffset) % perim) + perim) % perim / perim;
            var v = Math.Clamp(level(progress, n++), 0, 1);
            if (v > .3f)
            {
                sk.Fill(VPath.Ellipse(p.X, p.Y, dot * 3.2f, dot * 3.2f), Color.FromArgb((int)(38 * v), Neon));
                sk.Fill(VPath.Ellipse(p.X, p.Y, dot * 1.9f, dot * 1.9f), Color.FromArgb((int)(85 * v), Neon));
            }
            // A level of 0 gives Dim and 1 gives Hot, blended channel by channel.
            sk.Fill(VPath.Ellipse(p.X, p.Y, dot, dot), Color.FromArgb(
                (int)(Dim.R + (Hot.R - Dim.R) * v), (int)(Dim.G + (Hot.G - Dim.G) * v), (int)(Dim.B + (Hot.B - Dim.B) * v)));
        }
    }
}
