/*
 * Runs a photo-booth mirror's show. For each photo it times a spoken prompt, a countdown and a
 * smile cue, then shows a review card that flies up to hang on a string. After the last photo it
 * can reveal a montage with confetti. Plan must be called for a shot before Capture, Photo or
 * ReviewEnd can find it, and each Plan chains off the previous shot's capture time. Draw rebuilds
 * every frame from the clock, so the only state is the shot list, the montage fields and the
 * text-width cache. Once a valid montage aspect is known, the final shot's cheer, flash, card and
 * hanging all wait for the montage reveal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace LedMirror;

public sealed class MirrorShow
{
    /// <summary>
    /// Seconds after start before the first shot may begin; also the length of the opening light-up
    /// in Glow.
    /// </summary>
    public const double Wake = 1;
    /// <summary>
    /// Planned length of the smile cue, added to Plan's predicted capture time; Say keeps showing
    /// the smile until Capture actually arrives.
    /// </summary>
    public const double Smile = 0.45;

    static readonly string[] Middle = ["Agora uma careta!", "Todo mundo junto!", "Mais uma!", "Capricha na pose!"];
    static readonly string[] Cheers = ["Ficou incrível!", "Que foto!", "Uau!", "Perfeito!"];
    static readonly Color Ink = Theme.Ink;
    static readonly Color Neon = Theme.Neon;
    static readonly Color Mint = Color.FromArgb(120, 230, 200);
    static readonly Color Gold = Color.FromArgb(255, 206, 110);
    static readonly Color Paper = Color.FromArgb(250, 250, 244);
    static readonly Color[] Confetti = [Neon, Color.White, Gold, Mint];

    public int Count { get; }
    public string Caption { get; }
    public static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    enum Kind { Talk, Number, Smile, Cheer }

    /// <summary>
    /// One planned photo: Begin is when its prompt starts, Captured stays NaN until Capture, and
    /// Big/Small arrive later through Photo.
    /// </summary>
    sealed class Shot(int index, int seconds, double begin)
    {
        public readonly int Index = index;
        public readonly int Seconds = seconds;
        public readonly double Begin = begin;
        public double Captured = double.NaN;
        public float Aspect = 16f / 9f;
        public object Big, Small;
    }

    /// <summary>
    /// A line on screen: Since is seconds since it began, and Beat is the fraction through the
    /// current countdown second, 0 for other kinds.
    /// </summary>
    readonly record struct Words(string Text, double Since, Kind Kind, float Beat, Shot Shot);
    /// <summary>
    /// Kept in Plan order; lookups take the last match, so planning an index again supersedes the
    /// earlier entry.
    /// </summary>
    readonly List<Shot> shots = [];
    readonly double start;
    object sheet;
    bool paperKnown;
    float sheetAspect = 1f;
    double sheetAt = double.NaN;
    readonly Dictionary<(string, int), float> widths = [];
    /// <summary>
    /// Rough width of 60 units per character, used until Draw supplies a real measurer.
    /// </summary>
    Func<string, int, float> measure = (text, _) => text.Length * 60f;

    /// <summary>
    /// Count is forced to at least 1 so Count - 1 is a valid final index; now becomes the show's
    /// start.
    /// </summary>
    public MirrorShow(int count, string caption, double now)
        => (Count, Caption, start) = (Math.Max(1, count), caption, now);

    public static double PromptSeconds(int index) => index == 0 ? 1.4 : 1.3;

    /// <summary>
    /// The first prompt wins when there is only one photo; from index 1 Middle cycles, so index 5
    /// gives Middle[0].
    /// </summary>
    public string PromptText(int index)
        => index == 0 ? "Preparados?"
         : index == Count - 1 ? "Agora a última!"
         : Middle[(index - 1) % Middle.Length];

    // Time each photo stays in review before the next one is planned.
    public double Post(int index) => index < Count - 1 ? 2.9 : Count > 1 ? 3.3 : 2.6;

    /// <summary>
    /// Schedules a shot and returns when its capture is expected. For example, start 0, now 0,
    /// first shot, 3 seconds gives Begin 1 and returns 1 + 1.4 + 3 + 0.45 = 5.85.
    /// </summary>
    public double Plan(int index, int seconds, double now)
    {
        var begin = start + Wake;
        if (shots.Count > 0)
        {
            var last = shots[^1];
            // A later shot waits out the previous shot's review; if that shot was never captured,
            // it starts now.
            begin = double.IsNaN(last.Captured) ? now : last.Captured + Post(last.Index);
        }
        // The countdown is clamped to 0–60 s, and a begin already in the past is pulled up to now.
        var shot = new Shot(index, Math.Clamp(seconds, 0, 60), Math.Max(now, begin));
        shots.Add(shot);
        return shot.Begin + PromptSeconds(index) + shot.Seconds + Smile;
    }

    /// <summary>
    /// Marks the shot taken; this moment drives the flash, review, cheers and hanging. Aspects are
    /// clamped to 0.3–3.5, while NaN, infinite or non-positive ones keep the previous value.
    /// </summary>
    public void Capture(int index, double now, float aspect)
    {
        var shot = Find(index);
        if (shot == null) return;
        shot.Captured = now;
        if (float.IsFinite(aspect) && aspect > 0)
            shot.Aspect = Math.Clamp(aspect, 0.3f, 3.5f);
    }

    public void Photo(int index, object big, object small)
    {
        var shot = Find(index);
        if (shot != null)
        {
            shot.Big = big;
            shot.Small = small;
        }
    }

    /// <summary>
    /// Its appearance time is max(final capture + 0.5, now); see Reveal.
    /// </summary>
    public void Montage(object image, float aspect, double now)
    {
        ExpectPaper(aspect);
        sheet = image;
        sheetAt = now;
    }

    // The montage's proportions, known before the montage itself: the slot is sized to the
    // picture.
    public void ExpectPaper(float aspect)
    {
        // A rejected aspect leaves paperKnown false, so the final shot keeps the ordinary review
        // flow.
        if (float.IsFinite(aspect) && aspect > 0)
        {
            sheetAspect = Math.Clamp(aspect, 0.3f, 3.5f);
            paperKnown = true;
        }
    }

    public double ReviewEnd(int index)
    {
        var shot = Find(index);
        if (shot == null || double.IsNaN(shot.Captured)) return double.NaN;
        // With a montage pending, the final shot ends 3.2 s after the reveal (2.6 s when single),
        // which stays infinite until the montage arrives.
        return paperKnown && index == Count - 1
            ? Reveal() + (Count > 1 ? 3.2 : 2.6) : shot.Captured + Post(index);
    }

    /// <summary>
    /// Infinite while the final capture or the montage is missing, otherwise at least 0.5 s after
    /// the final capture. For example, capture at 20 and montage at 20.2 gives 20.5; a montage at
    /// 22 gives 22.
    /// </summary>
    double Reveal()
    {
        var shot = Find(Count - 1);
        return shot == null || double.IsNaN(shot.Captured) || sheet == null ? double.PositiveInfinity
            : Math.Max(shot.Captured + 0.5, sheetAt);
    }

    // What should the attendant be saying right now? Null between lines, so the mirror
    // stays silent while they wait; a word is only displayed when it is being said.
    public string Speech(double now) => Say(now)?.Text;

    // How much light a line is asking for: 1 for the smile, and for a number it starts
    // flooding the screen and drains over the first instant; anything else, no light.
    public float Pulse(double now)
    {
        var line = Say(now);
        // Returns -1 for any other line, so silence differs from a number whose pulse has drained
        // to 0; Beat 0.3 gives 0.5.
        return line is { Kind: Kind.Smile } ? 1 : line is { Kind: Kind.Number }
            ? Math.Max(0, 1 - (float)line.Value.Beat / 0.6f) : -1;
    }

    Shot Find(int index) => shots.LastOrDefault(s => s.Index == index);
    /// <summary>
    /// The latest shot whose Begin has passed; before the first Begin nothing is said.
    /// </summary>
    Shot Active(double now) => shots.LastOrDefault(s => s.Begin <= now);

    /// <summary>
    /// The single source of the current line for text, pulse, glow and lights: prompt, countdown,
    /// smile until capture, then cheers.
    /// </summary>
    Words? Say(double now)
    {
        var s = Active(now);
        if (s == null) return null;
        double lead = PromptSeconds(s.Index);
        if (double.IsNaN(s.Captured) || now < s.Captured)
        {
            var t = now - s.Begin;
            if (t < lead) return new(PromptText(s.Index), t, Kind.Talk, 0, s);
            if (t < lead + s.Seconds)
            {
                // With Seconds 3 and 1.2 s into the countdown, number is 1, the text is "2" and
                // Beat is 0.2; the Min stops the last second reading "0".
                int number = Math.Min(s.Seconds - 1, (int)(t - lead));
                return new((s.Seconds - number).ToString("0"), t - lead - number, Kind.Number, (float)(t - lead - number), s);
            }
            return new("Sorriam!", t - lead - s.Seconds, Kind.Smile, 0, s);
        }
        // With a montage pending, the final cheer waits for the reveal instead of the usual 0.9 s
        // pause.
        if (paperKnown && s.Index == Count - 1)
        {
            var reveal = Reveal();
            return now < reveal ? null : new("Arrasaram!", now - reveal, Kind.Cheer, 0, s);
        }
        var since = now - s.Captured;
        // Silence for 0.9 s while the flash fades. Non-final cheers then last until 2.25 s, when
        // the card starts to fly; the final cheer stays.
        if (since < 0.9) return null;
        return s.Index == Count - 1 ? new("Arrasaram!", since - 0.9, Kind.Cheer, 0, s)
            : since < 2.25 ? new(Cheers[s.Index % Cheers.Length], since - 0.9, Kind.Cheer, 0, s) : null;
    }

    /// <summary>
    /// Builds one frame for time now at size w×h, with s as a pixel scale, and keeps measure for
    /// text widths. Layers are added back to front.
    /// </summary>
    public Sketch Draw(double now, float w, float h, float s, Func<string, int, float> measure)
    {
        this.measure = measure;
        var sk = new Sketch();
        if (w < 60 || h < 60) return sk;
        float t = (float)Math.Max(0, now - start);
        // Reference size for speech and the countdown, so text does not grow too large on wide
        // screens.
        float stringMax = Math.Min(w, h * 0.62f);
        float pad = 32 * s;
        var said = Say(now);

        EdgeGlow(sk, w, h, Glow(t, said));
        Lights(sk, t, w, h, s, said);
        if (Count > 1) PhotoLine(sk, now, w, h, s, pad);

        foreach (var shot in shots)
        {
            var c = now - shot.Captured;
            // The negated test also skips uncaptured shots, whose NaN difference fails every
            // comparison; with a montage, the final card is replaced by the sheet.
            if (!(c >= 0.04) || (paperKnown && shot.Index == Count - 1)) continue;
            Print(sk, shot, (float)c, w, h, stringMax);
        }
        Sheet(sk, now, w, h);

        // Confetti falls only once the final index is planned, starting at the reveal or 0.9 s
        // after capture.
        if (shots.Count > 0 && shots[^1].Index == Count - 1)
        {
            var reveal = paperKnown ? Reveal() : shots[^1].Captured + 0.9;
            if (now >= reveal) Rain(sk, (float)(now - reveal), w, h, s);
        }
        if (said is { } line)
        {
            // For the first 0.2 s of a new non-number line, the line just before it is redrawn,
            // fading and lifting, as a crossfade; numbers replace each other without one.
            if (line.Since < 0.2 && line.Kind != Kind.Number)
                if (Say(now - line.Since - 0.001) is { Kind: not Kind.Number } previous)
                    Speak(sk, previous, w, h, stringMax, (float)(1 - line.Since / 0.2));
            Speak(sk, line, w, h, stringMax, 1);
        }

        foreach (var shot in shots)
        {
            if (double.IsNaN(shot.Captured) || now < shot.Captured) continue;
            var t0 = paperKnown && shot.Index == Count - 1 ? Reveal() : shot.Captured;
            // The flash falls from 1 to 0 over 0.5 s and is squared: 0.25 s after capture the
            // alpha is 235 × 0.25 ≈ 58.
            float a = now < t0 ? 1 : 1 - (float)(now - t0) / 0.5f;
            if (a > 0)
            {
                // For the final shot with a montage pending, the screen stays solid white until
                // the reveal, hiding the wait for the sheet.
                sk.Fill(VPath.Round(-4, -4, w + 8, h + 8), A((int)(paperKnown && shot.Index == Count - 1 && now < t0 ? 255 : 235f * a * a), Color.White));
            }
        }
        return sk;
    }

    static float Glow(float t, Words? words)
    {
        // The intro ramps up over 0.4 s, then drops by 75% between 0.6 and 1 s; numbers start at
        // 0.55 and fade within half a second, and the smile holds 0.8; the floor is 0.12.
        float intro = t < Wake ? Math.Min(1, t / 0.4f) * (1 - 0.75f * Seg(t, 0.6f, 1)) : 0;
        float talk = words is { Kind: Kind.Number } ? 0.55f * (1 - Seg(words.Value.Beat, 0, 0.5f))
            : words is { Kind: Kind.Smile } ? 0.8f : 0;
        return Math.Max(0.12f, Math.Max(intro, talk));
    }

    static void EdgeGlow(Sketch sk, float w, float h, float level)
    {
        // Four bands fade inward from the edges, each 11% of the shorter side deep, with peak
        // alpha 75 × level.
        int a = (int)(75 * level);
        float d = Math.Min(w, h) * 0.11f;
        sk.Fill(VPath.Round(0, 0, w, d, 0), Tint.Linear(0, 0, 0, d, A(a, Neon), A(0, Neon)));
        sk.Fill(VPath.Round(0, h - d, w, d), Tint.Linear(0, h, 0, h - d, A(a, Neon), A(0, Neon)));
        sk.Fill(VPath.Round(0, 0, d, h, 0), Tint.Linear(0, 0, d, 0, A(a, Neon), A(0, Neon)));
        sk.Fill(VPath.Round(w - d, 0, d, h, 0), Tint.Linear(w, 0, w - d, 0, A(a, Neon), A(0, Neon)));
    }

    static void Lights(Sketch sk, float t, float w, float h, float s, Words? words)
    {
        // Numbers flash to full and settle to 0.15 within 0.6 s, the smile is 1 and everything
        // else 0.3; the final cheer starts a chase with every third light full.
        float level = words is { Kind: Kind.Number } nm ? 0.15f + 0.85f * Math.Max(0, 1 - nm.Beat / 0.6f)
                    : words is { Kind: Kind.Smile } ? 1 : 0.3f;
        bool party = words is { Kind: Kind.Cheer } cheer && cheer.Text == "Arrasaram!";
        MirrorLights.Draw(sk, w, h, s, (pos, i) =>
        {
            // Wake-up sweep: lights whose pos is nearest 0 or 1 start first and pos 0.5 waits 0.8
            // s; each flashes to full, then eases down over 0.5 s. The chase moves one light every
            // 1/8 s.
            float at = t - Math.Min(pos, 1 - pos) * 2 * 0.8f;
            return at < 0 ? 0 : Math.Max(party ? (i + (int)(t * 8)) % 3 == 0 ? 1f : 0.2f : level, 1 - Seg(at, 0, 0.5f));
        });
    }

    void Speak(Sketch sk, Words line, float w, float h, float k, float alpha)
    {
        // An alpha below 1 marks a fading previous line, drawn whole and lifted rather than popped
        // in word by word.
        if (line.Kind == Kind.Number) { Number(sk, line, w, h, k); return; }
        float since = (float)line.Since;
        // Smile text is largest, the final cheer next, and prompts and cheers smallest, as
        // fractions of k.
        float height = (line.Kind == Kind.Smile ? 0.2f : line.Text == "Arrasaram!" ? 0.15f : 0.11f) * k;
        bool pop = alpha < 1;
        var parts = line.Text.Split(' ');
        float[] widths = new float[parts.Length];
        float space = 0.28f * height, total = space * (parts.Length - 1);
        for (int j = 0; j < parts.Length; j++) { widths[j] = Width(parts[j], 0, height); total += widths[j]; }
        // Everything shrinks uniformly so the line fits in 88% of the width.
        if (total > w * 0.88f)
        {
            float f = w * 0.88f / total; height *= f; space *= f; total *= f;
            for (int j = 0; j < widths.Length; j++) widths[j] *= f;
        }
        float y = LineY(line, w, h) - (1 - alpha) * 0.4f * height;
        float x = w / 2 - total / 2;
        for (int j = 0; j < parts.Length; j++)
        {
            // Each word pops in 0.11 s after the one before and takes 0.3 s.
            float own = pop ? 1 : Seg(since - j * 0.11f, 0, 0.3f);
            if (own > 0)
            {
                float cx = x + widths[j] / 2, cy = y + (1 - Smooth(own)) * 0.25f * height;
                int color = (int)(255 * Math.Min(1, own * 1.6f) * alpha);
                var saved = sk.M;
                // Scales about the word's centre from 0.75 with Back's overshoot, composed onto
                // the current transform and restored afterwards.
                sk.M = Matrix3x2.CreateTranslation(-cx, -cy) * Matrix3x2.CreateScale(0.75f + 0.25f * Back(own))
                    * Matrix3x2.CreateTranslation(cx, cy) * saved;
                // A dark wide outline goes first, then the fill with a thinner glow, so the shadow
                // sits behind.
                sk.Text(parts[j], 0, height, cx, cy, Color.Transparent, A(color * 120 / 255, Color.Black), 0.16f * height);
                sk.Text(parts[j], 0, height, cx, cy, A(color, line.Kind == Kind.Talk ? Color.White : Neon), A(color * 90 / 255, Neon), 0.07f * height);
                sk.M = saved;
            }
            x += widths[j] + space;
        }
        if (!pop && line.Kind == Kind.Smile) Burst(sk, w / 2, y, since, 0.42f * k, 0.045f * k, 7);
    }

    /// <summary>
    /// Prompts and numbers sit mid-screen. Cheers sit 7.5% of h below the montage or the review
    /// card, and with several photos they slide to the middle as the card flies off between 2.25
    /// and 2.75 s after capture; Since + 0.9 is the time since capture.
    /// </summary>
    float LineY(Words line, float w, float h)
    {
        if (line.Kind != Kind.Cheer || line.Shot is not { } shot) return h * 0.5f;
        if (paperKnown && shot.Index == Count - 1)
        {
            var (c, _, ch) = SheetBox(w, h);
            return c.Y + ch / 2 + 0.075f * h;
        }
        var (point, cw) = Review(shot, w, h);
        float rest = point.Y + CardHeight(shot.Aspect, cw) / 2 + 0.075f * h;
        return Count == 1 ? rest : rest + (h * 0.5f - rest) * Smooth(Seg((float)line.Since + 0.9f, 2.25f, 2.75f));
    }

    void Number(Sketch sk, Words line, float w, float h, float k)
    {
        float t = Math.Clamp(line.Beat, 0, 1);
        float cx = w / 2, cy = h * 0.5f;
        float disc = 0.27f * k, size = 0.36f * k;
        sk.Fill(VPath.Ellipse(cx, cy, disc, disc), Tint.Radial(cx, cy, disc, A(150, Ink), A(80, Ink)));
        sk.Line(VPath.Ellipse(cx, cy, disc, disc), A(60, Neon), 0.018f * k);
        // The second ring drains from the top of the disc.
        if (t < 1) sk.Line(VPath.Arc(cx, cy, disc, -90, 360 * (1 - t)), Neon, 0.024f * k);
        // A shockwave ring grows to 1.6× the disc and fades over the first 65% of each second.
        float bang = Seg(t, 0, 0.65f);
        if (bang < 1)
        {
            float r = disc * (1 + 0.6f * Smooth(bang));
            sk.Line(VPath.Ellipse(cx, cy, r, r), A((int)(170 * (1 - bang)), Neon), 0.014f * k * (1 - bang) + 1);
        }
        int number = int.Parse(line.Text);
        float grow = Seg(t, 0, 0.24f), outgoing = Seg(t, 0, 0.16f);
        // The previous, higher digit swells and fades over the first 0.16 of the second; it is
        // skipped for the first digit, where number equals Seconds.
        if (outgoing < 1 && line.Shot is { } shot && number < shot.Seconds)
            Digit(sk, (number + 1).ToString(), cx, cy, size * (1 + 0.35f * outgoing), (int)(255 * (1 - outgoing)));
        // The new digit shrinks from 1.6× and dips slightly below full size through Back's
        // overshoot; it is opaque by 0.12.
        Digit(sk, line.Text, cx, cy, size * (1.6f - 0.6f * Back(grow)), (int)(255 * Math.Min(1, grow * 2)));
    }

    static void Digit(Sketch sk, string text, float x, float y, float size, int alpha)
    {
        if (alpha <= 0) return;
        sk.Text(text, 0, size, x, y, Color.Transparent, A(alpha * 110 / 255, Color.Black), 0.12f * size);
        sk.Text(text, 0, size, x, y, A(alpha, Neon), A(alpha * 110 / 255, Color.White), 0.035f * size);
    }

    /// <summary>
    /// Ten sparkles sit 36° apart, with angle, radius and size jittered by Hash. They spread over 1
    /// s and grow then shrink over 1.1 s, and fixed seeds give the same path every frame.
    /// </summary>
    static void Burst(Sketch sk, float cx, float cy, float since, float radius, float size, int seed)
    {
        if (since < 0 || since > 1.1f) return;
        float p = Smooth(Seg(since, 0, 1));
        float fade = MathF.Sin(MathF.PI * Seg(since, 0, 1.1f));
        for (int i = 0; i < 10; i++)
        {
            float a = i * MathF.PI / 5 + Hash(i, seed) * 0.5f;
            float r = radius * (0.35f + 0.75f * p) * (0.8f + 0.4f * Hash(i, seed + 1));
            float sz = size * (0.5f + 0.6f * Hash(i, seed + 2)) * fade;
            if (sz < 0.5f) continue;
            float x = cx + MathF.Cos(a) * r, y = cy + MathF.Sin(a) * r;
            sk.Fill(VPath.Star(x, y, sz * 1.9f), A(70, Neon));
            sk.Fill(VPath.Star(x, y, sz), Color.White);
        }
    }

    static void Rain(Sketch sk, float since, float w, float h, float s)
    {
        // Ninety pieces start with delays of up to 1.1 s. Each one falls with its own speed plus a
        // quadratic acceleration, sways, spins and flips through the y-scale. A piece is dropped
        // once below the bottom, and nothing is drawn after 5.5 s.
        if (since > 5.5f) return;
        for (int i = 0; i < 90; i++)
        {
            float age = since - Hash(i, 1) * 1.1f;
            if (age < 0) continue;
            float x = w * Hash(i, 2) + MathF.Sin(age * (2 + Hash(i, 3) * 2) + i) * 40 * s;
            float y = -30 * s + age * h * (0.12f + 0.1f * Hash(i, 4)) + 0.07f * h * age * age;
            if (y > h + 40 * s) continue;
            float joggle = MathF.Max(0.15f, MathF.Abs(MathF.Cos(age * (4 + Hash(i, 5) * 6))));
            var m = sk.M;
            sk.M = Matrix3x2.CreateScale(1, joggle) * Matrix3x2.CreateRotation(Hash(i, 6) * 6.28f + age * (3 + Hash(i, 7) * 5)) * Matrix3x2.CreateTranslation(x, y) * m;
            sk.Fill(VPath.Round(-11 * s, -6 * s, 22 * s, 12 * s, 3 * s), Confetti[i % Confetti.Length]);
            sk.M = m;
        }
    }

    /// <summary>
    /// Mixes index and salt into a repeatable float in [0, 1): the low 24 bits divided by 2^24.
    /// </summary>
    static float Hash(int i, int salt)
    {
        unchecked
        {
            uint h = (uint)i * 747796405u + (uint)salt * 289133645u + 12345u;
            h = (h ^ (h >> 16)) * 0x85ebca77;
            h = (h ^ (h >> 13)) * 0xc2b2ae3d;
            return (float)((h ^ (h >> 16)) & 0xffffff) / 0x1000000;
        }
    }

    /// <summary>
    /// Draws the review card c seconds after capture. It develops mid-screen until 2.25 s, or for
    /// good when Count is 1. It then flies to its string slot until 2.75 s, when PhotoLine takes
    /// over.
    /// </summary>
    void Print(Sketch sk, Shot shot, float c, float w, float h, float k)
    {
        var (point, cw) = Review(shot, w, h);
        bool alone = Count == 1;
        if (alone || c < 2.25f)
        {
            float push = Smooth(Seg(c, 0.04f, 0.6f));
            // Settles from 1.08× to full width and tilts to -3° over 0.6 s; the white veil clears
            // between 0.3 and 1.4 s.
            Polaroid(sk, shot, point, cw * (1.08f - 0.08f * push), -3 * push, Seg(c, 0.3f, 1.4f), true);
            Burst(sk, point.X, point.Y, c - 0.35f, cw * 0.62f, 0.035f * k, shot.Index + 3);
            return;
        }
        if (c >= 2.75f) return;
        // The target uses 12°, and the flight ends at -3 + 15 + 20·sin π = 12°, matching
        // PhotoLine's opening swing, so the card does not jump.
        var (target, tw) = Hanging(shot.Index, shot.Aspect, 12, w, h);
        float p = Smooth(Seg(c, 2.25f, 2.75f));
        float size = cw + (tw - cw) * p;
        // The curve is a quadratic Bézier whose control point lies midway and 10% of h above the
        // higher end, so the card arcs upward.
        var arc = new PointF((point.X + target.X) / 2, Math.Min(point.Y, target.Y) - 0.1f * h);
        float u = 1 - p;
        var at = new PointF(u * u * point.X + 2 * u * p * arc.X + p * p * target.X,
                            u * u * point.Y + 2 * u * p * arc.Y + p * p * target.Y);
        // The small image takes over once the card is under 45% of review width.
        Polaroid(sk, shot, at, size, -3 + 15 * p + 20 * MathF.Sin(p * MathF.PI), 1, size > cw * 0.45f);
    }

    // Big photo's box, shared by the montage and the line under it so both meet at the
    // same place.
    (PointF at, float width, float height) SheetBox(float w, float h)
    {
        // Wide screens (w > 1.2 h) place the box higher. At 1920×1080 with aspect 1.5: width
        // min(960, 669.6 × 1.5) = 960, height 640, centre (960, 486).
        bool side = w > h * 1.2f;
        float width = Math.Min(w * (side ? 0.5f : 0.8f), h * (side ? 0.62f : 0.5f) * sheetAspect);
        return (new PointF(w / 2, h * (side ? 0.45f : 0.41f)), width, width / sheetAspect);
    }

    void Sheet(Sketch sk, double now, float w, float h)
    {
        if (!paperKnown || sheet == null) return;
        var begin = Reveal();
        if (now < begin) return;
        // After the reveal the montage settles from 1.04× to full size and turns to -2° over 0.6
        // s.
        float p = Smooth(Seg((float)(now - begin), 0, 0.6f));
        var (at, full, _) = SheetBox(w, h);
        full *= 1.04f - 0.04f * p;
        float tall = full / sheetAspect;
        float x = -full / 2, y = -tall / 2;
        var saved = sk.M;
        sk.M = Matrix3x2.CreateRotation(-2 * p * MathF.PI / 180) * Matrix3x2.CreateTranslation(at.X, at.Y) * saved;
        sk.Fill(VPath.Round(x + full * 0.012f, y + full * 0.022f, full, tall, full * 0.01f), A(80, Color.Black));
        sk.Picture(sheet, new RectangleF(x, y, full, tall));
        sk.Line(VPath.Round(x, y, full, tall, full * 0.01f), A(70, Color.Black), full * 0.003f);
        sk.M = saved;
    }

    /// <summary>
    /// Uses the same frame as SheetBox but the shot's aspect, so the review card and the montage
    /// occupy one place.
    /// </summary>
    static (PointF center, float width) Review(Shot shot, float w, float h)
    {
        bool side = w > h * 1.2f;
        return (new PointF(w / 2, h * (side ? 0.45f : 0.41f)),
                CardWidth(shot.Aspect, w * (side ? 0.5f : 0.8f), h * (side ? 0.62f : 0.5f)));
    }

    (PointF center, float width) Hanging(int index, float aspect, float degrees, float w, float h)
    {
        // Clips are spaced evenly: Count 4 on w 1000 gives 200, 400, 600 and 800.
        float x = w * (index + 1) / (Count + 1);
        float cw = ThumbWidth(aspect, w, h);
        float tall = CardHeight(aspect, cw);
        // The card hangs 3 % below the clip.
        var offset = Vector2.Transform(new Vector2(0, 0.03f * cw + tall / 2),
                                       Matrix3x2.CreateRotation(degrees * MathF.PI / 180));
        // The card centre is the clip point plus the rotated offset, so the card swings about its
        // clip.
        return (new PointF(x + offset.X, StringY(x, w, h) + offset.Y), cw);
    }

    float ThumbWidth(float aspect, float w, float h) => CardWidth(aspect, w * 0.8f / (Count + 1), h * 0.15f);
    /// <summary>
    /// The string sags as a parabola: 10.5% of the shorter side at both edges, 14% in the middle.
    /// </summary>
    static float StringY(float x, float w, float h) => Math.Min(w, h) * (0.105f + 0.14f * (x / w) * (1 - x / w));

    void PhotoLine(Sketch sk, double now, float w, float h, float s, float pad)
    {
        float left = StringY(0, w, h), mid = StringY(w / 2, w, h);
        // These control points degree-raise a quadratic with control 2·mid − left, which traces
        // StringY exactly, so clips land on the drawn string.
        var curve = new VPath().Move(0, left).Cubic(w / 3, left + (2 * mid - left - left) * 2 / 3,
                                                   2 * w / 3, left + (2 * mid - left - left) * 2 / 3, w, left);
        sk.Line(curve, A(120, Ink), 5 * s);
        sk.Line(curve, Color.FromArgb(235, 236, 230, 212), 2.4f * s);

        // Empty slots use the first captured photo's aspect, or 16:9 before any capture.
        float thumb = shots.FirstOrDefault(x => !double.IsNaN(x.Captured))?.Aspect ?? 16f / 9f;
        for (int i = 0; i < Count; i++)
        {
            var shot = Find(i);
            float x = w * (i + 1) / (Count + 1);
            float y = StringY(x, w, h);
            // A card hangs 2.75 s after capture, when Print's flight ends, or at the reveal for
            // the final shot with a montage; an uncaptured shot yields NaN, fails the test below
            // and shows a placeholder.
            double at = shot != null && paperKnown && i == Count - 1 ? Reveal() : (shot?.Captured ?? double.NaN) + 2.75;
            if (shot != null && now >= at)
            {
                float age = (float)(now - at);
                // The swing decays from 12° with a 0.7 s time constant, plus a 1.8° sway phased
                // per slot.
                float degrees = 12 * MathF.Exp(-age / 0.7f) * MathF.Cos(age * 8.2f) + 1.8f * MathF.Sin((float)now * 2.1f + i * 1.7f);
                var (c, cw) = Hanging(i, shot.Aspect, degrees, w, h);
                Polaroid(sk, shot, c, cw, degrees, 1, false);
                Pin(sk, x, y, cw, degrees);
            }
            else
            {
                var (c, cw) = Hanging(i, thumb, 0, w, h);
                float tall = CardHeight(thumb, cw);
                sk.Line(VPath.Round(c.X - cw / 2, c.Y - tall / 2, cw, tall, cw * 0.04f), A(90, Color.White), 2 * s);
                sk.Text((i + 1).ToString(), 0, 0.3f * tall, c.X, c.Y, A(150, Color.White));
                Pin(sk, x, y, cw, 0);
            }
        }
    }

    static void Pin(Sketch sk, float x, float y, float tw, float degrees)
    {
        var m = sk.M;
        sk.M = Matrix3x2.CreateRotation(degrees * MathF.PI / 180) * Matrix3x2.CreateTranslation(x, y) * m;
        float width = 0.075f * tw, head = 0.22f * tw;
        sk.Shape(VPath.Round(-width / 2, -head * 0.35f, width, head, width * 0.35f), Neon, Ink, Math.Max(1.5f, 0.012f * tw));
        sk.Line(VPath.Poly(false, -width / 2, head * 0.12f, width / 2, head * 0.12f), Ink, Math.Max(1, 0.008f * tw));
        sk.M = m;
    }

    void Polaroid(Sketch sk, Shot shot, PointF c, float cw, float degrees, float develop, bool big)
    {
        float cardH = cw / shot.Aspect;
        float x = -cw / 2, y = -cardH / 2;
        // Prefers Big for large cards and Small for thumbnails, falling back to the other; with
        // neither image, nothing is drawn.
        object image = big ? shot.Big ?? shot.Small : shot.Small ?? shot.Big;
        if (image == null)
        {
            return;
        }
        var m = sk.M;
        sk.M = Matrix3x2.CreateRotation(degrees * MathF.PI / 180) * Matrix3x2.CreateTranslation(c.X, c.Y) * m;
        sk.Fill(VPath.Round(x + cw * 0.012f, y + cw * 0.022f, cw, cardH, cw * 0.01f), A(80, Color.Black));
        sk.Picture(image, new RectangleF(x, y, cw, cardH));
        if (develop < 1) sk.Fill(VPath.Round(x, y, cw, cardH), A((int)(255 * (1 - develop)), Color.FromArgb(244, 248, 240)));
        sk.Line(VPath.Round(x, y, cw, cardH), A(70, Color.Black), Math.Max(1, cw * 0.003f));
        sk.M = m;
    }

    // One formula for height, width and the string's dip, or they stop meeting at the clip.
    static float CardHeight(float aspect, float cw) => cw / aspect;
    /// <summary>
    /// Gives the largest width whose card fits inside maxW × maxH at this aspect.
    /// </summary>
    static float CardWidth(float aspect, float maxW, float maxH) => Math.Min(maxW, maxH * aspect);

    /// <summary>
    /// Caches measure's result per text and font and scales it by size/100; the cache empties once
    /// it passes 256 entries.
    /// </summary>
    float Width(string text, int font, float size)
    {
        if (!widths.TryGetValue((text, font), out float px))
        {
            px = measure(text, font);
            if (widths.Count > 256) widths.Clear();
            widths[(text, font)] = px;
        }
        return px * size / 100;
    }

    static float Seg(float t, float a, float b) => Math.Clamp((t - a) / (b - a), 0, 1);
    static float Smooth(float x) => x * x * (3 - 2 * x);
    /// <summary>
    /// Ease-out-back: 0 at 0 and 1 at 1, overshooting to about 1.05 near 0.8.
    /// </summary>
    static float Back(float x) { x--; return 1 + 2.70158f * x * x * x + 1.70158f * x * x; }
    /// <summary>
    /// Alpha is clamped to 0–255 because Color.FromArgb rejects values outside that range.
    /// </summary>
    static Color A(int alpha, Color c) => Color.FromArgb(Math.Clamp(alpha, 0, 255), c);
}
