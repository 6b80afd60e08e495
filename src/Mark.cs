using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace LedMirror;

/// <summary>
/// Text on a glyph. <c>Text</c> is a run of glyphs, not necessarily one: an
/// upright island of a rotated likeness goes out as the whole string (cheaper
/// and crisper than n one-glyph ones), so <c>HaloWidth</c> scales with its
/// length too.
/// </summary>
public sealed record TextMark(string Text, int Font, float Size, Matrix3x2 Place,
							  Color Color, Color Halo = default, float HaloWidth = 0) : Mark;

/// <summary>
/// An imported drawing slab. <c>Image</c> is opaque to this file.
/// <c>Rect</c> is in image units; <c>Place</c> maps it to world.
/// </summary>
public sealed record PictureMark(object Image, RectangleF Rect, Matrix3x2 Place) : Mark;

/// <summary>
/// Opens or closes a rasterised-space clip. A null path closes the clip
/// opened before it. The path is already in world space.
/// </summary>
public sealed record ClipMark(VPath? Path) : Mark;

/// <summary>
/// The ordered sketch of one part, expanded into <see cref="Mark"/>s already
/// transformed, so later spatial stages slice and distort marks rather than
/// pixels.
/// </summary>
public sealed class Sketch : List<Mark>
{
	/// <summary>The transform in effect (set while assembling, then each <see cref="Mark"/> records it).</summary>
	public Matrix3x2 M = Matrix3x2.Identity;

	/// <summary>
	/// Length scale of the current transform — sqrt of its determinant, so 1
	/// under the identity. Widths and radii are declared at 1-unit scale and
	/// shrink or grow with that map.
	/// </summary>
	private float K => MathF.Sqrt(MathF.Abs(M.GetDeterminant()));

	private PointF At(PointF p)
	{
		// Points are treated as positions, so M's translation applies, unlike a direction vector.
		var v = Vector2.Transform(new Vector2(p.X, p.Y), M);
		return new PointF(v.X, v.Y);
	}

	/// <summary>The geometry with its tint, in world space.</summary>
	public void Fill(VPath path, Tint tint)
	{
		var world = path.Map(M);
		var t = tint;
		// A fixed tint has no points to place, so only gradient-style tints get their anchors
		// moved into world space.
		if (t.Kind != TintKind.Solid)
		{
			t = t with { P0 = At(tint.P0), P1 = At(tint.P1) };
			// Radius is a length, so it takes the length scale K rather than the matrix; under a
			// uniform 2x scale K is 2 and a radius of 5 becomes 10.
			t = t with { Radius = tint.Radius * K };
		}

		Add(new FillMark(world, t));
	}

	/// <summary>
	/// A stroke. Width rides the same map as the geometry
	/// (K) so strokes stay proportional to what they outline. `width` is
	/// declared at 1-unit scale.
	/// </summary>
	public void Line(VPath path, Color color, float width)
	{
		Add(new LineMark(path.Map(M), color, width * K));
	}

	/// <summary>
	/// Fill then stroke — the common chrome pairing, here so the order
	/// (fill under line) is stated once.
	/// </summary>
	public void Shape(VPath path, Tint fill, Color line, float width)
	{
		// Fill comes first so the stroke is drawn over the fill's edge rather than being half
		// covered by it.
		Fill(path, fill);
		Line(path, line, width);
	}

	/// <summary>
	/// Text at world (x,y) placed by the
	/// current transform. HaloWidth is declared at 1-unit scale and scales
	/// with K.
	/// </summary>
	public void Text(
		string text, int font, float size, float x, float y, Color color, Color halo = default, float haloWidth = 0)
	{
		// Translation is applied first, then M, so (x,y) is in the part's own units; with M a 2x
		// scale, (3,4) lands at world (6,8).
		Add(new TextMark(text, font, size, Matrix3x2.CreateTranslation(x, y) * M, color, halo, haloWidth * K));
	}

	/// <summary>
	/// An imported drawing slab. Rides the part's transform as
	/// given; no scaling is applied here.
	/// </summary>
	public void Picture(object image, RectangleF rect)
	{
		// The matrix is stored rather than applied, because Rect stays in image units and the
		// later stage does the mapping.
		Add(new PictureMark(image, rect, M));
	}

	/// <summary>Opens a clip over world <paramref name="path"/>.</summary>
	public void Clip(VPath path)
	{
		Add(new ClipMark(path.Map(M)));
	}

	/// <summary>The matching close.</summary>
	public void Unclip()
	{
		// A null path pops the most recent open clip, so every Clip needs one Unclip after it in
		// order.
		Add(new ClipMark(null));
	}
}
