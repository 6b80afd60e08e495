/*
 * Renders an idle attract screen as drawing commands collected in a Sketch, with all animation
 * driven by one clock value. Backdrop paints the static gradient, glows and vignette. Draw layers
 * drifting blobs, rising particles and a light chase passed to MirrorLights, then an optional
 * title. When invite is set, it also adds the pulsing target, the call-to-action text, sparkles,
 * rotating taglines and a footer. Every motion is a function of time plus Hash, so the same time
 * always gives the same frame and no state is kept between calls.
 */
using System.Drawing;
using System.Numerics;

namespace LedMirror;

public static class AttractLoop
{
    public const string Invite = "TOQUE PARA COMEÇAR";

    /// <summary>
    /// Taglines cycle in order, each shown for 3.6 s; the index math is near the end of Draw.
    /// </summary>
    private static readonly string[] Lines = ["Chame a turma", "Faça sua melhor pose", "Sua foto em segundos"];
    private static readonly Color Ink = Theme.Ink;
    private static readonly Color Deep = Color.FromArgb(6, 12, 9);
    private static readonly Color Neon = Theme.Neon;
    private static readonly Color Mint = Color.FromArgb(120, 230, 200);

    /// <summary>
    /// Uses the same size and center formulas as Draw, so the halo sits behind the target drawn
    /// there. The vignette radius is half the diagonal plus 2, which reaches past every corner; it
    /// ramps from transparent at the center to alpha 150 of Deep at the rim.
    /// </summary>
    public static void Backdrop(Sketch sketch, float width, float height)
    {
        var size = Math.Min(width, height * 0.7f);
        var centerX = width / 2f;
        var centerY = height * 0.42f;
        var halo = 0.95f * size;
        var glow = 0.7f * size;
        var vignette = MathF.Sqrt(width * width + height * height) / 2f + 2f;
        sketch.Fill(VPath.Round(0f, 0f, width, height, 0f), Tint.Linear(0f, 0f, 0f, height, Deep, Color.FromArgb(14, 28, 21)));
        sketch.Fill(VPath.Ellipse(centerX, centerY, halo, halo), Tint.Radial(centerX, centerY, halo, A(70, Neon), A(0, Neon)));
        sketch.Fill(VPath.Ellipse(width * 0.86f, height * 0.88f, glow, glow), Tint.Radial(width * 0.86f, height * 0.88f, glow, A(28, Mint), A(0, Mint)));
        sketch.Fill(VPath.Ellipse(width * 0.12f, height * 0.1f, glow, glow), Tint.Radial(width * 0.12f, height * 0.1f, glow, A(22, Neon), A(0, Neon)));
        sketch.Fill(VPath.Ellipse(width / 2f, height / 2f, vignette, vignette), Tint.Radial(width / 2f, height / 2f, vignette, A(0, Deep), A(150, Deep)));
    }

    public static Sketch Draw(double now, float w, float h, float s, Func<string, int, float> measure, string title, bool invite)
    {
        var sketch = new Sketch();
        // Below 60 units on either side, nothing is drawn and an empty sketch is returned.
        if (w < 60f || h < 60f) return sketch;
        // Wrapping at an hour keeps the float small enough that sub-second motion keeps its
        // precision on long uptimes.
        var time = (float)(now % 3600d);
        var size = Math.Min(w, h * 0.7f);
        var centerX = w / 2f;
        var centerY = h * 0.42f;

        for (var i = 0; i < 2; i++)
        {
            var x = centerX + w * 0.32f * MathF.Sin(time * (0.11f + 0.05f * i) + i * 2.1f);
            var y = h * (0.45f + 0.22f * MathF.Sin(time * (0.08f + 0.04f * i) + i));
            var radius = size * (0.42f + 0.08f * i);
            sketch.Fill(VPath.Ellipse(x, y, radius, radius), Tint.Radial(x, y, radius, A(i == 0 ? 44 : 32, i == 0 ? Neon : Mint), A(0, Neon)));
        }

        // Particles rise and wrap: the modulo keeps the offset in [0, travel), so y runs from h +
        // 20s down to just above -20s and they enter and leave off screen. Hash with salts 1 to 6
        // fixes each of the 32 particles' speed, start, column, sway, size and twinkle.
        var travel = h + 40f * s;
        for (var i = 0; i < 32; i++)
        {
            var speed = (0.025f + 0.05f * Hash(i, 1)) * h;
            var y = h + 20f * s - (time * speed + Hash(i, 2) * travel) % travel;
            var x = w * Hash(i, 3) + 12f * s * MathF.Sin(time * (0.6f + Hash(i, 4)) + i);
            var radius = (2.2f + 4.2f * Hash(i, 5)) * s;
            var glow = 0.35f + 0.65f * MathF.Pow(MathF.Sin(time * (1.1f + Hash(i, 6)) + i * 1.3f), 2f);
            sketch.Fill(VPath.Ellipse(x, y, radius * 3f, radius * 3f), A((int)(28f * glow), i % 3 == 0 ? Mint : Neon));
            sketch.Fill(VPath.Ellipse(x, y, radius, radius), A((int)(200f * glow), i % 4 == 0 ? Color.White : Neon));
        }

        // step advances five times a second. The callback gives full brightness to every third
        // index and 0.16 to the rest, so the bright set shifts by one each step.
        var step = (int)(time * 5f);
        MirrorLights.Draw(sketch, w, h, s, (_, i) => (i + step) % 3 == 0 ? 1f : 0.16f);

        if (!string.IsNullOrEmpty(title))
        {
            var titleSize = 0.05f * size;
            // measure is scaled by size/100, so it is taken as the width at size 100. Example:
            // measure 800 and titleSize 20 give 160; if 0.62w is 124, titleSize becomes 20 × 124 /
            // 160 = 15.5.
            var titleWidth = measure(title, 0) * titleSize / 100f;
            if (titleWidth > w * 0.62f) titleSize *= w * 0.62f / titleWidth;
            sketch.Text(title, 0, titleSize, centerX, h * 0.17f, A(235, Color.White), A(90, Color.Black), 0.12f * titleSize);
        }
        if (!invite) return sketch;

        Target(sketch, time, centerX, centerY, size);
        var beat = Beat(time);
        var inviteSize = 0.09f * size;
        var inviteY = h * 0.64f;
        var inviteWidth = measure(Invite, 0) * inviteSize / 100f;
        var maxWidth = w * 0.88f;
        if (inviteWidth > maxWidth) inviteSize *= maxWidth / inviteWidth;
        // Sparkles spread across the invite's drawn width, capped at maxWidth.
        var sparkWidth = Math.Min(inviteWidth, maxWidth);
        var matrix = sketch.M;
        // Scales by 1 + 0.03·beat around the invite's anchor: translate it to the origin, scale,
        // translate back, then apply the existing matrix. The saved matrix is restored after both
        // passes so nothing drawn later inherits the pulse.
        sketch.M = Matrix3x2.CreateTranslation(-centerX, -inviteY) * Matrix3x2.CreateScale(1f + 0.03f * beat) * Matrix3x2.CreateTranslation(centerX, inviteY) * matrix;
        // This first pass, with a transparent first color and a thicker dark second color, lies
        // under the second pass, whose white alpha rises from 70 to 180 with the beat.
        sketch.Text(Invite, 0, inviteSize, centerX, inviteY, Color.Transparent, A(130, Color.Black), 0.16f * inviteSize);
        sketch.Text(Invite, 0, inviteSize, centerX, inviteY, Neon, A((int)(70f + 110f * beat), Color.White), 0.06f * inviteSize);
        sketch.M = matrix;

        for (var i = 0; i < 3; i++)
        {
            // Each spark fades in and out over 1.3 s, offset by 0.43 s per spark. seed changes
            // only when phase crosses a whole number, which is when fade is back at zero, so the
            // jump to a new hashed spot isn't seen.
            var phase = (time + i * 0.43f) / 1.3f;
            var fade = MathF.Sin(MathF.PI * (phase % 1f));
            var seed = (int)phase * 3 + i;
            var x = centerX + (Hash(seed, 8) - 0.5f) * sparkWidth;
            var y = inviteY + (Hash(seed, 9) - 0.5f) * inviteSize * 1.3f;
            var radius = 0.022f * size * fade;
            // Skips stars smaller than half a unit near the ends of each fade.
            if (radius > 0.5f)
            {
                sketch.Fill(VPath.Star(x, y, radius * 1.9f), A(70, Neon));
                sketch.Fill(VPath.Star(x, y, radius), Color.White);
            }
        }

        var line = (int)(time / 3.6f) % Lines.Length;
        var lineTime = time % 3.6f;
        var visible = Math.Min(Seg(lineTime, 0f, 0.45f), 1f - Seg(lineTime, 3.1f, 3.6f));
        var lineSize = 0.042f * size;
        var lineWidth = measure(Lines[line], 0) * lineSize / 100f;
        if (lineWidth > maxWidth) lineSize *= maxWidth / lineWidth;
        sketch.Text(Lines[line], 0, lineSize, centerX, h * 0.71f + (1f - Smooth(visible)) * 0.02f * h, A((int)(225f * visible), Color.White), A((int)(110f * visible), Color.Black), 0.12f * lineSize);
        sketch.Text("RALNORIO", 0, 0.026f * size, centerX, h * 0.9f, A(150, Neon), default, 0f);
        return sketch;
    }

    /// <summary>
    /// Gives a sharp attack and slow release every 2 s: the value rises linearly to 1 over 0.14 s,
    /// falls to 0 by phase 1.04 and stays there. Example: phase 0.07 gives 0.5, and phase 0.59 also
    /// gives 0.5.
    /// </summary>
    private static float Beat(float t)
    {
        var phase = t % 2f;
        return phase < 0.14f ? phase / 0.14f : Math.Max(0f, 1f - (phase - 0.14f) / 0.9f);
    }

    /// <summary>
    /// Runs on the same 2 s cycle as Beat: two rings expand from the core, ten faint rays turn at
    /// 12°/s, the core breathes by ±2.5% and a 55° white arc circles at 120°/s.
    /// </summary>
    private static void Target(Sketch sketch, float t, float cx, float cy, float size)
    {
        var radius = 0.15f * size;
        var phase = t % 2f;
        // flash eases to 1 on the beat, then back to 0 between phase 0.14 and 0.36. The white dot
        // is drawn only while it exceeds 0.05.
        var flash = phase < 0.14f ? Smooth(phase / 0.14f) : 1f - Smooth(Seg(phase, 0.14f, 0.36f));
        var pulse = 1f + 0.025f * MathF.Sin(t * 3.1f);
        for (var i = 0; i < 2; i++)
        {
            // Ring i starts 0.1 + 0.25i s into the cycle and lives 1.6 s, growing to 2.3 times
            // radius while its alpha and width fade; outside that span it is skipped.
            var age = phase - 0.1f - 0.25f * i;
            if (age < 0f || age >= 1.6f) continue;
            var progress = age / 1.6f;
            var ring = radius * (1f + 1.3f * Smooth(progress));
            sketch.Line(VPath.Ellipse(cx, cy, ring, ring), A((int)(170f * (1f - progress)), Neon), 0.012f * size * (1f - progress) + 1f);
        }
        for (var i = 0; i < 10; i++)
        {
            // Rays are 36° apart; each is a thin triangle from the center spanning ±0.06 rad.
            var angle = (i * 36 + t * 12f) * MathF.PI / 180f;
            const float spread = 0.06f;
            var length = 2.4f * radius;
            sketch.Fill(VPath.Poly(true, new[] { cx, cy, cx + MathF.Cos(angle - spread) * length, cy + MathF.Sin(angle - spread) * length, cx + MathF.Cos(angle + spread) * length, cy + MathF.Sin(angle + spread) * length }), A(16, Neon));
        }
        var core = radius * pulse;
        sketch.Fill(VPath.Ellipse(cx, cy, core * 1.18f, core * 1.18f), Tint.Radial(cx, cy, core * 1.18f, A(60, Neon), A(0, Neon)));
        sketch.Fill(VPath.Ellipse(cx, cy, core, core), A(175, Ink));
        sketch.Line(VPath.Ellipse(cx, cy, core, core), Neon, 0.014f * size);
        sketch.Line(VPath.Arc(cx, cy, core, t * 120f % 360f, 55f), A(210, Color.White), 0.009f * size);
        if (flash > 0.05f)
            sketch.Fill(VPath.Ellipse(cx, cy, 0.16f * radius * flash, 0.16f * radius * flash), A((int)(230f * flash), Color.White));
    }

    /// <summary>
    /// Maps an index and salt to a repeatable value in [0, 1). The integer mixing wraps on
    /// overflow, and the low 24 bits are divided by 2^24.
    /// </summary>
    private static float Hash(int i, int salt)
    {
        var a = i * 747796405 + salt * 289133645 + 12345;
        var b = (a ^ a >>> 16) * -2048144777;
        var c = (b ^ b >>> 13) * -1028477379;
        return ((c ^ c >>> 16) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// Linear ramp from a to b, clamped to [0, 1]; a and b must differ.
    /// </summary>
    private static float Seg(float t, float a, float b) => Math.Clamp((t - a) / (b - a), 0f, 1f);

    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves with zero slope, and 0.5 stays 0.5.
    /// </summary>
    private static float Smooth(float x) => x * x * (3f - 2f * x);

    /// <summary>
    /// Clamps alpha to 0–255, so computed alphas outside that range don't make FromArgb throw.
    /// </summary>
    private static Color A(int alpha, Color color) => Color.FromArgb(Math.Clamp(alpha, 0, 255), color);
}
