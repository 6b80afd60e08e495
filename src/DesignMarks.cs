using System.Numerics;

namespace LedMirror;

public enum TintKind { Solid, Linear, Radial }

/// <summary>
/// Como uma forma é pintada: cor chapada, gradiente linear ou gradiente radial.
/// </summary>
public readonly record struct Tint(TintKind Kind, Color A, Color B = default, PointF P0 = default, PointF P1 = default, float Radius = 0f) {
    /// <summary>Uma cor sozinha vira cor chapada.</summary>
    public static implicit operator Tint(Color c) => new() { Kind = TintKind.Solid, A = c };

    /// <summary>Gradiente linear entre dois pontos. O que sai é uma descrição, e quem
    /// pinta decide como.</summary>
    public static Tint Linear(float x0, float y0, float x1, float y1, Color a, Color b)
        => new() { Kind = TintKind.Linear, P0 = new(x0, y0), P1 = new(x1, y1), A = a, B = b };

    /// <summary>Gradiente radial a partir do centro.</summary>
    public static Tint Radial(float x, float y, float radius, Color inner, Color outer)
        => new() { Kind = TintKind.Radial, P0 = new(x, y), P1 = new(x, y), Radius = radius, A = inner, B = outer };
}

/// <summary>Caminho vetorial: pontos + tipos no mesmo alfabeto do GraphicsPath.</summary>
public sealed class VPath {
    /// <summary>
    /// Points and Types stay the same length; each point has one type byte.
    /// </summary>
    public readonly List<PointF> Points = [];
    public readonly List<byte> Types = [];

    /// <summary>
    /// The type bytes follow GDI+ PathPointType: 0 starts a figure, 1 is a line and 3 is a Bézier
    /// point.
    /// </summary>
    public VPath Move(float x, float y) { Points.Add(new(x, y)); Types.Add(0); return this; }
    public VPath Line(float x, float y) { Points.Add(new(x, y)); Types.Add(1); return this; }
    /// <summary>
    /// One cubic adds two control points and an end point, all typed 3, after the current point.
    /// </summary>
    public VPath Cubic(float x1, float y1, float x2, float y2, float x, float y) {
        Points.Add(new(x1, y1)); Points.Add(new(x2, y2)); Points.Add(new(x, y));
        Types.Add(3); Types.Add(3); Types.Add(3);
        return this;
    }
    /// <summary>Fecha o sub-caminho: marca o último ponto com o bit de fechamento que o
    /// GDI+ guarda no tipo.</summary>
    public VPath Close() {
        // 128 is the CloseSubpath flag. On an empty path this does nothing.
        if (Types.Count > 0) Types[^1] |= 128;
        return this;
    }

    /// <summary>Outro caminho com as coordenadas passadas por uma transformação 2D.</summary>
    public VPath Map(Matrix3x2 m) {
        var r = new VPath();
        foreach (var p in Points) {
            var v = Vector2.Transform(new(p.X, p.Y), m);
            r.Points.Add(new(v.X, v.Y));
        }
        // The types are copied unchanged, so the close flags and figure starts survive the
        // transform.
        r.Types.AddRange(Types);
        return r;
    }

    public static VPath Ellipse(float cx, float cy, float rx, float ry) {
        // 0.5523 ≈ 4/3·(√2−1), the control-point distance for a quarter circle of radius 1.
        const float k = 0.5523f; // aproximação de quarto de circunferência
        float ax = rx * k, ay = ry * k;
        return new VPath()
            .Move(cx + rx, cy)
            .Cubic(cx + rx, cy + ay, cx + ax, cy + ry, cx, cy + ry)
            .Cubic(cx - ax, cy + ry, cx - rx, cy + ay, cx - rx, cy)
            .Cubic(cx - rx, cy - ay, cx - ax, cy - ry, cx, cy - ry)
            .Cubic(cx + ax, cy - ry, cx + rx, cy - ay, cx + rx, cy)
            .Close();
    }

    public static VPath Round(float x, float y, float w, float h, float r = 0) {
        // The radius is limited to half the shorter side. A negative radius becomes 0, which gives
        // sharp corners.
        r = Math.Clamp(r, 0, Math.Min(w, h) / 2);
        // 1 − 0.5523. It is measured from the corner, so each control point lies r·0.5523 from its
        // tangent point.
        const float k = 0.4477f;
        float ax = r * k;
        return new VPath()
            .Move(x + r, y)
            .Line(x + w - r, y)
            .Cubic(x + w - ax, y, x + w, y + ax, x + w, y + r)
            .Line(x + w, y + h - r)
            .Cubic(x + w, y + h - ax, x + w - ax, y + h, x + w - r, y + h)
            .Line(x + r, y + h)
            .Cubic(x + ax, y + h, x, y + h - ax, x, y + h - r)
            .Line(x, y + r)
            .Cubic(x, y + ax, x + ax, y, x + r, y)
            .Close();
    }

    /// <summary>Polígono de segmentos retos, aberto ou fechado.</summary>
    public static VPath Poly(bool closed, params float[] xy) {
        // This needs at least one x,y pair, or xy[0] throws. A trailing unpaired value is ignored.
        var path = new VPath().Move(xy[0], xy[1]);
        for (int i = 2; i + 1 < xy.Length; i += 2) path.Line(xy[i], xy[i + 1]);
        return closed ? path.Close() : path;
    }

    /// <summary>Arco em bezier por setores de até 90°: cada pedaço tem erro desprezível.</summary>
    public static VPath Arc(float cx, float cy, float r, float startDegrees, float sweepDegrees) {
        // A 200° sweep gives n = 3 sectors of 66.67°. A zero sweep still makes one degenerate
        // cubic.
        int n = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweepDegrees) / 90));
        float step = sweepDegrees / n * MathF.PI / 180;
        float start = startDegrees * MathF.PI / 180;
        // Control-point length for a sector of this angle. A negative step mirrors it, so the arc
        // runs the other way.
        float k = 4f / 3 * MathF.Tan(step / 4);
        var path = new VPath().Move(cx + r * MathF.Cos(start), cy + r * MathF.Sin(start));
        for (int i = 0; i < n; i++) {
            float a1 = start + step;
            path.Cubic(
                cx + r * (MathF.Cos(start) - k * MathF.Sin(start)),
                cy + r * (MathF.Sin(start) + k * MathF.Cos(start)),
                cx + r * (MathF.Cos(a1) + k * MathF.Sin(a1)),
                cy + r * (MathF.Sin(a1) - k * MathF.Cos(a1)),
                cx + r * MathF.Cos(a1),
                cy + r * MathF.Sin(a1));
            start = a1;
        }
        return path;
    }

    /// <summary>Estrela de quatro pontas, com as curvas puxadas para o centro.</summary>
    public static VPath Star(float cx, float cy, float r) {
        // With r = 10 the curves bend around an inner radius of 2.
        float i = r * 0.2f; // raio interno: estrela fina com as pontas rentes ao centro
        return new VPath()
            .Move(cx, cy - r)
            .Cubic(cx + i * 0.3f, cy - i, cx + i, cy - i * 0.3f, cx + r, cy)
            .Cubic(cx + i, cy + i * 0.3f, cx + i * 0.3f, cy + i, cx, cy + r)
            .Cubic(cx - i * 0.3f, cy + i, cx - i, cy + i * 0.3f, cx - r, cy)
            .Cubic(cx - i, cy - i * 0.3f, cx - i * 0.3f, cy - i, cx, cy - r)
            .Close();
    }
}

public abstract record Mark;
public sealed record FillMark(VPath Path, Tint Tint) : Mark;
public sealed record LineMark(VPath Path, Color Color, float Width) : Mark;
