/*
 * Hand-paints the guest screen every frame and turns input on it into GuestAction requests.
 * OnPaint works out the logical size W × H after the Turn rotation and a scale s, where 1 means
 * 1080 pixels on the short side, then applies the Turning matrix so all drawing uses logical
 * coordinates. It draws the page chosen by flow.Page, then at most one overlay (operator panel,
 * copies, share or gallery), then the wait message. Every tappable shape adds a GuestHit to hits
 * while being drawn; a click is mapped back through the inverted matrix and matched against hits
 * from last to first. Sketches from AttractLoop and MirrorShow are rendered as GDI+ paths,
 * gradients, text and clips, and a 33 ms timer repaints the animated states.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Numerics;

namespace LedMirror;

/// <summary>
/// The guest screen: draws the flow's page and the overlays in the neon-on-ink look, records the
/// touch areas it drew and turns clicks, touches and keys into GuestActions.
/// </summary>
public sealed class GuestCanvas : Control
{
    /// <summary>
    /// Colours shared with Theme; Row and Soft are used only on this screen.
    /// </summary>
    static readonly Color Ink = Theme.Ink, Surface = Theme.Surface, Neon = Theme.Neon;
    static readonly Color Row = Color.FromArgb(36, 60, 50), Soft = Color.FromArgb(200, 214, 206);
    // Font 0 of the marks; Windows falls back to its sans face when Segoe UI is missing.
    static readonly FontFamily Sans = new Font("Segoe UI", 100, FontStyle.Bold, GraphicsUnit.Pixel).FontFamily;
    readonly GuestFlow flow;
    readonly EventRecord record;
    /// <summary>
    /// A tick every 33 ms, roughly 30 repaints a second, while something on screen animates.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    /// <summary>
    /// Rebuilt on every paint, in drawing order; a click is checked against it from the end, so
    /// later shapes win.
    /// </summary>
    readonly List<GuestHit> hits = new();
    /// <summary>
    /// Text widths at size 100, keyed by text, cleared once the cache holds more than 256 entries.
    /// </summary>
    readonly Dictionary<string, float> widths = new();
    // Logical size (the turned screen) and the scale: 1 at 1080 pixels on the short side.
    float W, H, s = 1;
    /// <summary>
    /// Layout-page scroll in logical pixels: scrollMax is set by DrawLayouts, and downScroll is the
    /// scroll value at the moment of the press.
    /// </summary>
    float scroll, scrollMax, downScroll;
    PointF down;
    /// <summary>
    /// Set once a press has moved far enough to scroll, so the click that follows the release is
    /// ignored.
    /// </summary>
    bool dragged;

    public GuestCanvas(GuestFlow flow, EventRecord record)
    {
        this.flow = flow;
        this.record = record;
        // Selectable lets the control take focus, which it needs in order to receive key events.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // Quick taps (plus, plus) must stay two clicks, not become a double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Dock = DockStyle.Fill;
        BackColor = Ink;
        TabStop = true;
        timer.Tick += (_, _) =>
        {
            // Only Home, Capturing and a running Animation change over time; other pages repaint
            // only when invalidated from outside.
            if (Visible && (flow.Page is GuestPage.Home or GuestPage.Capturing || Animation != null)) Invalidate();
        };
        timer.Start();
    }

    /// <summary>
    /// When false, the shutter and the result buttons are not drawn, so those actions come only
    /// from keys.
    /// </summary>
    public bool Touch { get; set; }
    public bool FillCamera { get; set; }
    /// <summary>
    /// Maps each Shortcut to a key code; KeyAction compares keys through this mapping.
    /// </summary>
    public Func<Shortcut, int> KeyOf { get; set; } = s => Shortcuts.Defaults[s];
    public int Turn { get; set; }
    /// <summary>
    /// The int is the hit's index (a layout, panel row or copy count), or −1 for keys and for hits
    /// drawn without an index.
    /// </summary>
    public event Action<GuestAction, int>? ActionRequested;
    public event Action<int>? KeyRecorded;
    public string Message { get; set; } = "";
    public string? PrintStatus { get; set; }
    public string? WaitMessage { get; set; }
    public int PhotoNumber { get; set; }
    public int PhotoCount { get; set; }
    public float? PhotoShape { get; set; }
    public int? Countdown { get; set; }
    public MirrorShow? Animation { get; set; }
    /// <summary>
    /// The canvas draws these bitmaps but does not dispose them; only Frame is disposed here.
    /// </summary>
    public Bitmap? Result { get; set; }
    public Bitmap? ShareQr { get; set; }
    public bool ShowShare { get; set; }
    public int? Copies { get; set; }
    public bool GalleryOpen { get; set; }
    public Bitmap? GalleryImage { get; set; }
    public int GalleryIndex { get; set; }
    public int GalleryCount { get; set; }
    /// <summary>
    /// Parallel to the event's layouts by index; a null entry, or one past the end, shows
    /// "Carregando…".
    /// </summary>
    public List<Bitmap?> LayoutImages { get; } = new();
    public List<Bitmap> History { get; } = new();
    public int HistoryCount { get; set; }
    public OperatorPanel? Panel { get; set; }
    public bool Recording { get; set; }
    public Bitmap? Frame { get; private set; }

    /// <summary>
    /// Takes ownership of the bitmap: the previous frame is disposed, and the new one is disposed
    /// on replacement, on ClearFrame or in Dispose.
    /// </summary>
    public void SetFrame(Bitmap bitmap)
    {
        Frame?.Dispose();
        Frame = bitmap;
        Invalidate();
    }

    public void ClearFrame()
    {
        Frame?.Dispose();
        Frame = null;
        Invalidate();
    }

    public void ResetScroll()
    {
        scroll = 0;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); Frame?.Dispose(); Frame = null; }
        base.Dispose(disposing);
    }

    // ---- Input ----

    /// <summary>Logical (drawn) coordinates to control pixels: Turn 90 shows the picture turned
    /// 90° clockwise.</summary>
    Matrix Turning()
    {
        var m = new Matrix();
        // The translation is prepended, so it applies after the rotation. With Turn 90, a logical
        // point (x, y) lands at (Width − y, x); the logical top-left corner goes to the control's
        // top-right corner.
        m.Translate(Turn is 90 or 180 ? Width : 0, Turn is 180 or 270 ? Height : 0);
        m.Rotate(Turn);
        return m;
    }

    PointF Logical(Point point)
    {
        var points = new[] { new PointF(point.X, point.Y) };
        using var m = Turning();
        // The inverse maps control pixels back to the logical coordinates in which hits were
        // recorded.
        m.Invert();
        m.TransformPoints(points);
        return points[0];
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on a tap makes the following key presses reach OnKeyDown.
        Focus();
        down = Logical(e.Location);
        downScroll = scroll;
        dragged = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Dragging scrolls only the layout page, and not while the operator panel covers it.
        if (e.Button != MouseButtons.Left || flow.Page != GuestPage.Layouts || Panel != null) return;
        float moved = Logical(e.Location).Y - down.Y;
        // A small wobble of the finger is still a tap.
        if (!dragged && Math.Abs(moved) < 14 * s) return;
        dragged = true;
        // Moving the finger up gives a negative moved, which increases scroll and reveals lower
        // cards; the result is clamped to 0..scrollMax.
        scroll = Math.Clamp(downScroll - moved, 0, scrollMax);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (flow.Page != GuestPage.Layouts || Panel != null) return;
        // One wheel notch (Delta 120) moves the list by 120 logical pixels.
        scroll = Math.Clamp(scroll - e.Delta, 0, scrollMax);
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // A release after a drag is not treated as a tap; the flag is reset for the next press.
        if (dragged) { dragged = false; return; }
        PointF point = Logical(e.Location);
        // The last drawn area is on top.
        for (int i = hits.Count - 1; i >= 0; i--)
            if (hits[i].Bounds.Contains(point)) { ActionRequested?.Invoke(hits[i].Action, hits[i].Index); return; }
    }

    protected override bool IsInputKey(Keys keyData) =>
        Recording || (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int key = (int)e.KeyCode;
        // Keys without an action are not marked handled, so they continue through normal
        // processing.
        if (Recording) KeyRecorded?.Invoke(key);
        else if (KeyAction(key) is GuestAction action) ActionRequested?.Invoke(action, -1);
        else return;
        e.Handled = e.SuppressKeyPress = true;
    }

    GuestAction? KeyAction(int key)
    {
        // Windows virtual-key codes for Enter and the four arrows; Escape comes from Shortcuts.
        const int Enter = 0x0D, Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28;
        // The panel takes only Escape and Enter; every other key is ignored while it is open.
        if (Panel != null) return key == Shortcuts.Escape ? GuestAction.PanelClose : key == Enter ? GuestAction.PanelConfirm : null;
        if (key == Shortcuts.Escape) return GuestAction.Settings;
        if (Copies != null)
        {
            // With the copies overlay open, Enter or the Print key confirms instead of opening the
            // dialog again.
            if (key is Left or Down) return GuestAction.FewerCopies;
            if (key is Right or Up) return GuestAction.MoreCopies;
            if (key == Enter || key == KeyOf(Shortcut.Print)) return GuestAction.ConfirmPrint;
        }
        else if (GalleryOpen && !ShowShare && key is Left or Right)
            return key == Left ? GuestAction.GalleryPrevious : GuestAction.GalleryNext;
        // Any open overlay stops the Shot key from starting or shooting, so a shared Shot/Back key
        // acts as Back there.
        bool overlay = Copies != null || ShowShare || GalleryOpen;
        if (key == KeyOf(Shortcut.Print)) return GuestAction.Print;
        // Shot and Back may share a key: it shoots on Home and Camera and means Back elsewhere.
        if (key == KeyOf(Shortcut.Shot) && !overlay && flow.Page == GuestPage.Home) return GuestAction.Start;
        if (key == KeyOf(Shortcut.Shot) && !overlay && flow.Page == GuestPage.Camera) return GuestAction.Shutter;
        if (key == KeyOf(Shortcut.Back)) return GuestAction.Back;
        if (key == KeyOf(Shortcut.Gallery)) return GuestAction.Gallery;
        return null;
    }

    // ---- Painting ----

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Ink);
        bool sideways = Turn is 90 or 270;
        // With Turn 90 or 270 the logical screen is the control turned on its side, so width and
        // height swap.
        W = sideways ? Height : Width;
        H = sideways ? Width : Height;
        // Cleared before any early return, so a stale area can never be tapped on a control too
        // small to paint.
        hits.Clear();
        if (W < 1 || H < 1) return;
        // For example, a 1920 × 1080 logical screen gives s = 1, and 1280 × 720 gives s ≈ 0.667;
        // every size below is given at 1080 pixels and multiplied by s.
        s = Math.Min(W, H) / 1080f;
        using (var m = Turning()) g.MultiplyTransform(m);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        switch (flow.Page)
        {
            case GuestPage.Home: DrawHome(g); break;
            case GuestPage.Layouts: DrawLayouts(g); break;
            case GuestPage.Camera: DrawCamera(g); break;
            case GuestPage.Capturing: DrawCapturing(g); break;
            case GuestPage.Result: DrawResult(g); break;
        }
        // The overlays are exclusive; the panel has priority and the gallery the lowest.
        if (Panel != null) DrawPanel(g, Panel);
        else if (Copies is int copies) DrawCopies(g, copies);
        else if (ShowShare) DrawShare(g);
        else if (GalleryOpen) DrawGallery(g);
        if (WaitMessage != null)
        {
            // The wait message removes every hit, so nothing can be tapped until it is cleared.
            hits.Clear();
            Dim(g, 200);
            Heading(g, WaitMessage, 64 * s, W / 2, H / 2, Neon);
        }
    }

    void DrawHome(Graphics g)
    {
        var backdrop = new Sketch();
        AttractLoop.Backdrop(backdrop, W, H);
        Render(g, backdrop);
        // The last argument is true only while no message is shown.
        Render(g, AttractLoop.Draw(MirrorShow.Now(), W, H, s, Measure, record.ToString(), Message.Length == 0));
        // Added before the buttons below, so the buttons, checked first, take their taps and the
        // rest of the screen starts the session.
        hits.Add(new(GuestAction.Start, new(0, 0, W, H), "Começar"));
        Pill(g, Message, H * 0.64f, 40 * s, Color.White);
        if (History.Count > 0)
        {
            // Thumbnails are 150·s tall, laid out left to right from 44·s inside the bottom-left
            // corner.
            float tall = 150 * s, x = 44 * s, y = H - 44 * s - tall;
            Write(g, HistoryCount == 1 ? "1 foto no evento" : $"{HistoryCount} fotos no evento",
                  new(x, y - 48 * s, W / 2, 40 * s), 26 * s, Neon, StringAlignment.Near, true);
            foreach (Bitmap thumb in History)
            {
                // Width follows each thumbnail's aspect; Math.Max avoids dividing by zero for an
                // empty bitmap.
                float wide = tall * thumb.Width / Math.Max(1, thumb.Height);
                using (var white = new SolidBrush(Color.FromArgb(235, 250, 250, 244)))
                    g.FillRectangle(white, x - 5 * s, y - 5 * s, wide + 10 * s, tall + 10 * s);
                g.DrawImage(thumb, x, y, wide, tall);
                x += wide + 22 * s;
            }
        }
        Button(g, new(W - 320 * s, 40 * s, 280 * s, 68 * s), "Configurações", GuestAction.Settings);
        Button(g, new(W - 540 * s, 40 * s, 200 * s, 68 * s), "Galeria", GuestAction.Gallery);
    }

    void DrawLayouts(Graphics g)
    {
        var layouts = JsonModel.Layouts(record.Event);
        // Three columns on a wide screen, two on a tall one, never more than the number of layouts
        // and at least one.
        int count = layouts.Count, columns = Math.Max(1, Math.Min(count, W > H ? 3 : 2));
        float top = 170 * s, gap = 40 * s;
        Heading(g, "Escolha o layout", 60 * s, W / 2, 85 * s, Color.White);
        var area = new RectangleF(0, top, W, H - top);
        // Card boxes take the shape of the first preview (the paper), 2:3 until one is ready.
        Bitmap? first = LayoutImages.FirstOrDefault(b => b != null);
        float tallness = first == null ? 1.5f : Math.Clamp((float)first.Height / first.Width, 0.5f, 2f);
        // The card width is the smallest of three limits: the share of the columns, 520·s, and the
        // width whose card still fits the visible height.
        float cw = Math.Min((W - gap * (columns + 1)) / columns, Math.Min(520 * s, (area.Height - gap - 80 * s) / tallness));
        float box = cw * tallness, ch = box + 80 * s, x0 = (W - columns * cw - (columns - 1) * gap) / 2;
        int rows = (count + columns - 1) / columns;
        // For example, at 1920 × 1080 with five layouts and no previews: tallness 1.5, cw =
        // min(586.7, 520, 526.7) = 520, box 780, ch 860, two rows, so scrollMax = 2·900 + 40 − 910
        // = 930.
        scrollMax = Math.Max(0, rows * (ch + gap) + gap - area.Height);
        // Re-clamped on each paint, because the layout count or the screen size may have shrunk
        // the range since the last scroll.
        scroll = Math.Clamp(scroll, 0, scrollMax);
        GraphicsState state = g.Save();
        // Cards scroll under this clip, so they never cover the heading or the back button.
        g.IntersectClip(area);
        for (int i = 0; i < count; i++)
        {
            float x = x0 + i % columns * (cw + gap), y = top + gap + i / columns * (ch + gap) - scroll;
            var card = new RectangleF(x, y, cw, box);
            using (var path = Round(card, 20 * s)) Fill(g, path, Surface, Color.FromArgb(120, Neon));
            if (i < LayoutImages.Count && LayoutImages[i] is Bitmap image) Picture(g, image, RectangleF.Inflate(card, -14 * s, -14 * s), false);
            else Write(g, "Carregando…", card, 28 * s, Soft);
            string name = layouts[i] is { } layout ? JsonModel.Text(layout, "name", $"Layout {i + 1}") : $"Layout {i + 1}";
            Write(g, name, new(x, y + box + 8 * s, cw, 64 * s), 34 * s, Color.White, StringAlignment.Center, true);
            // Only the visible part of a card can be tapped, and a card scrolled fully out of view
            // gets no hit.
            var hit = RectangleF.Intersect(new(x, y, cw, ch), area);
            if (!hit.IsEmpty) hits.Add(new(GuestAction.SelectLayout, hit, name, i));
        }
        g.Restore(state);
        if (count == 0) Write(g, "Este evento ainda não tem layouts.", area, 36 * s, Soft);
        Button(g, new(40 * s, 48 * s, 200 * s, 76 * s), "Voltar", GuestAction.Back);
    }

    void DrawCamera(Graphics g)
    {
        // PhotoShape crops the live picture to the photo's width/height shape; FillCamera chooses
        // between covering the screen and fitting it whole.
        if (Frame != null) Picture(g, Frame, new(0, 0, W, H), FillCamera, PhotoShape);
        if (PhotoCount > 0) Pill(g, $"Foto {PhotoNumber} de {PhotoCount}", 80 * s, 36 * s, Neon);
        // In touch mode the message sits higher so it clears the shutter button.
        Pill(g, Message, H - (Touch ? 290 : 110) * s, 38 * s, Color.White);
        if (!Touch) return;
        // The shutter: a white disc in a neon ring, like a camera button.
        float r = 88 * s, cx = W / 2, cy = H - 140 * s;
        var ring = new RectangleF(cx - r, cy - r, 2 * r, 2 * r);
        using (var glow = new SolidBrush(Color.FromArgb(150, Ink))) g.FillEllipse(glow, ring);
        using (var pen = new Pen(Neon, 10 * s)) g.DrawEllipse(pen, RectangleF.Inflate(ring, -5 * s, -5 * s));
        using (var disc = new SolidBrush(Color.White)) g.FillEllipse(disc, RectangleF.Inflate(ring, -22 * s, -22 * s));
        hits.Add(new(GuestAction.Shutter, ring, "Tirar foto"));
        Button(g, new(40 * s, 48 * s, 200 * s, 76 * s), "Voltar", GuestAction.Back);
    }

    void DrawCapturing(Graphics g)
    {
        if (Frame != null) Picture(g, Frame, new(0, 0, W, H), FillCamera, PhotoShape);
        if (Animation != null)
        {
            // While an animation plays it replaces the countdown and the message.
            Render(g, Animation.Draw(MirrorShow.Now(), W, H, s, Measure));
            return;
        }
        if (Countdown is int number) Heading(g, number.ToString(), 460 * s, W / 2, H / 2, Neon);
        Pill(g, Message, H - 140 * s, 44 * s, Color.White);
    }

    void DrawResult(Graphics g)
    {
        // The picture and text sit side by side when the screen is at least 15% wider than tall
        // (for example 1920 × 1080); otherwise the picture takes the top 60%.
        bool side = W > H * 1.15f;
        RectangleF picture = side ? new(50 * s, 50 * s, W * 0.56f - 70 * s, H - 100 * s) : new(50 * s, 50 * s, W - 100 * s, H * 0.6f - 60 * s);
        RectangleF column = side ? new(W * 0.56f + 20 * s, 70 * s, W * 0.44f - 90 * s, H - 140 * s) : new(60 * s, H * 0.6f + 10 * s, W - 120 * s, H * 0.4f - 70 * s);
        if (Result != null)
        {
            RectangleF shown = Inside(picture, (float)Result.Width / Result.Height);
            using (var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) g.FillRectangle(shadow, shown.X + 10 * s, shown.Y + 14 * s, shown.Width, shown.Height);
            Picture(g, Result, shown, false);
        }
        float y = column.Y;
        // Write returns the box height, which comes from Tall, so the status line starts 20·s
        // below the measured message.
        y += Write(g, Message, new(column.X, y, column.Width, Tall(g, Message, column.Width, 42 * s, true)), 42 * s, Color.White, StringAlignment.Center, true, true) + 20 * s;
        if (PrintStatus != null) Write(g, PrintStatus, new(column.X, y, column.Width, Tall(g, PrintStatus, column.Width, 32 * s, false)), 32 * s, Neon, StringAlignment.Center, false, true);
        if (!Touch) return;
        // Two rows of two buttons, placed so the second row ends at the bottom of the column.
        float bh = 100 * s, gap = 24 * s, bw = (column.Width - gap) / 2, by = column.Bottom - 2 * bh - gap;
        Button(g, new(column.X, by, bw, bh), "Imprimir", GuestAction.Print, accent: true);
        Button(g, new(column.X + bw + gap, by, bw, bh), "Compartilhar", GuestAction.Share);
        Button(g, new(column.X, by + bh + gap, bw, bh), "Galeria", GuestAction.Gallery);
        Button(g, new(column.X + bw + gap, by + bh + gap, bw, bh), "Concluir", GuestAction.Done, accent: true);
    }

    void DrawPanel(Graphics g, OperatorPanel panel)
    {
        // The page's hits are dropped, so while the panel is shown only its own controls respond.
        hits.Clear();
        // The camera shows behind the operator's panel, so the right camera can be picked.
        if (Frame != null) Picture(g, Frame, new(0, 0, W, H), FillCamera, null);
        Dim(g, Frame != null ? 150 : 205);
        int count = panel.Rows.Count;
        float pad = 36 * s, titleH = 64 * s, closeH = 84 * s, gap = 18 * s;
        // Many rows on a wide screen go in two columns.
        int columns = W > H && count * 76 * s > H * 0.6f ? 2 : 1;
        float width = Math.Min(W - 40 * s, columns == 2 ? 1760 * s : 980 * s), inner = width - 2 * pad;
        float noteH = panel.Note.Length == 0 ? 0 : Tall(g, panel.Note, inner, 28 * s, false);
        int lines = (count + columns - 1) / columns;
        float fixedH = 2 * pad + titleH + noteH + closeH + 3 * gap;
        // Rows are at most 80·s tall and shrink so that the whole card fits inside the screen with
        // a 20·s margin.
        float rowH = lines == 0 ? 0 : Math.Min(80 * s, (H - 40 * s - fixedH) / lines);
        RectangleF card = Card(g, width, fixedH + lines * rowH);
        float y = card.Y + pad, rowW = (inner - (columns - 1) * gap) / columns;
        Write(g, panel.Title, new(card.X + pad, y, inner, titleH), 46 * s, Neon, StringAlignment.Near, true);
        y += titleH + gap;
        if (noteH > 0) Write(g, panel.Note, new(card.X + pad, y, inner, noteH), 28 * s, Soft, StringAlignment.Near, false, true);
        y += noteH + gap;
        for (int i = 0; i < count; i++)
        {
            PanelRow row = panel.Rows[i];
            var r = new RectangleF(card.X + pad + i % columns * (rowW + gap), y + i / columns * rowH, rowW, rowH - 8 * s);
            using (var path = Round(r, 12 * s)) Fill(g, path, row.Accent ? Color.FromArgb(70, Neon) : Row, row.Accent ? Neon : Color.Empty);
            // The whole row is a hit; the arrow buttons of a choice row are added after it, so
            // they take priority over it.
            hits.Add(new(GuestAction.PanelUp, r, row.Label, i));
            // Choice rows keep half the width for the arrows and the value; other rows keep 30%
            // for a value, or none when it is empty.
            float size = Math.Min(28 * s, r.Height * 0.42f), valueW = row.Kind == PanelKind.Choice ? r.Width * 0.5f : row.Value.Length > 0 ? r.Width * 0.3f : 0;
            Write(g, row.Label, new(r.X + 18 * s, r.Y, r.Width - valueW - 30 * s, r.Height), size, row.Accent ? Neon : Color.White, StringAlignment.Near, row.Accent);
            if (row.Kind == PanelKind.Choice)
            {
                var previous = new RectangleF(r.Right - valueW, r.Y, r.Height * 1.2f, r.Height);
                var next = new RectangleF(r.Right - r.Height * 1.2f, r.Y, r.Height * 1.2f, r.Height);
                Button(g, RectangleF.Inflate(previous, -3 * s, -3 * s), "‹", GuestAction.PanelPrevious, i, size: size * 1.3f);
                Button(g, RectangleF.Inflate(next, -3 * s, -3 * s), "›", GuestAction.PanelNext, i, size: size * 1.3f);
                Write(g, row.Value, new(previous.Right, r.Y, next.X - previous.Right, r.Height), size * 0.9f, Neon);
            }
            else Write(g, row.Value, new(r.Right - valueW - 18 * s, r.Y, valueW, r.Height), size * 0.9f, row.Kind == PanelKind.Toggle ? Neon : Soft, StringAlignment.Far);
        }
        y += lines * rowH + gap;
        Button(g, new(card.Right - pad - 340 * s, y, 340 * s, closeH), panel.Close, GuestAction.PanelClose, accent: true);
    }

    void DrawCopies(Graphics g, int copies)
    {
        hits.Clear();
        Dim(g, 205);
        RectangleF card = Card(g, Math.Min(W - 40 * s, 760 * s), Math.Min(H - 40 * s, 660 * s));
        float cx = card.X + card.Width / 2, pad = 40 * s;
        Write(g, "Quantas cópias?", new(card.X, card.Y + pad, card.Width, 60 * s), 46 * s, Neon, StringAlignment.Center, true);
        Heading(g, copies.ToString(), 150 * s, cx, card.Y + 220 * s, Color.White);
        Button(g, new(card.X + pad, card.Y + 160 * s, 120 * s, 120 * s), "−", GuestAction.FewerCopies, size: 64 * s);
        Button(g, new(card.Right - pad - 120 * s, card.Y + 160 * s, 120 * s, 120 * s), "+", GuestAction.MoreCopies, size: 64 * s);
        // Quick-pick chips for 1–5; the chip equal to the current count is drawn accented, and its
        // number is passed as the hit index.
        int[] counts = { 1, 2, 3, 4, 5 };
        float chip = 96 * s, chipGap = 20 * s, x = cx - (counts.Length * chip + (counts.Length - 1) * chipGap) / 2;
        foreach (int n in counts)
        {
            Button(g, new(x, card.Y + 330 * s, chip, chip), n.ToString(), GuestAction.SetCopies, n, n == copies);
            x += chip + chipGap;
        }
        float bw = (card.Width - 2 * pad - 24 * s) / 2, by = card.Bottom - pad - 96 * s;
        Button(g, new(card.X + pad, by, bw, 96 * s), "Voltar", GuestAction.Back);
        Button(g, new(card.Right - pad - bw, by, bw, 96 * s), "Imprimir", GuestAction.ConfirmPrint, accent: true);
    }

    void DrawShare(Graphics g)
    {
        hits.Clear();
        Dim(g, 205);
        RectangleF card = Card(g, Math.Min(W - 40 * s, 760 * s), Math.Min(H - 40 * s, 900 * s));
        // The code square shrinks to whatever room the title, the text and the button leave.
        float pad = 40 * s, side = Math.Min(card.Width - 2 * pad, card.Height - 400 * s);
        Write(g, "Compartilhe sua foto", new(card.X, card.Y + pad, card.Width, 60 * s), 44 * s, Neon, StringAlignment.Center, true);
        var code = new RectangleF(card.X + (card.Width - side) / 2, card.Y + 130 * s, side, side);
        var text = new RectangleF(card.X + pad, code.Bottom + 16 * s, card.Width - 2 * pad, 100 * s);
        if (ShareQr != null)
        {
            using (var white = new SolidBrush(Color.White)) g.FillRectangle(white, code);
            InterpolationMode smooth = g.InterpolationMode;
            // Nearest-neighbour keeps the code's modules sharp-edged when the small bitmap is
            // scaled up; the previous mode is restored afterwards.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(ShareQr, RectangleF.Inflate(code, -16 * s, -16 * s));
            g.InterpolationMode = smooth;
            Write(g, "Aponte a câmera do celular para o código.", text, 30 * s, Color.White, StringAlignment.Center, false, true);
        }
        else
        {
            Write(g, "Preparando o código… aguarde um instante.", code, 36 * s, Color.White, StringAlignment.Center, true, true);
            Write(g, Message, text, 28 * s, Soft, StringAlignment.Center, false, true);
        }
        Button(g, new(card.X + (card.Width - 300 * s) / 2, card.Bottom - pad - 90 * s, 300 * s, 90 * s), "Voltar", GuestAction.Back);
    }

    void DrawGallery(Graphics g)
    {
        hits.Clear();
        // A fully opaque layer, so the gallery hides the page beneath it completely.
        Dim(g, 255);
        var area = new RectangleF(170 * s, 130 * s, W - 340 * s, H - 330 * s);
        if (GalleryCount > 0) Heading(g, $"{GalleryIndex + 1} / {GalleryCount}", 48 * s, W / 2, 70 * s, Neon);
        else Heading(g, "Galeria", 48 * s, W / 2, 70 * s, Neon);
        if (GalleryCount == 0) Write(g, "Nenhuma foto neste evento ainda.", area, 40 * s, Color.White);
        else if (GalleryImage == null) Write(g, "Carregando…", area, 40 * s, Soft);
        else Picture(g, GalleryImage, area, false);
        if (GalleryCount > 1)
        {
            float b = 110 * s, y = area.Y + (area.Height - b) / 2;
            Button(g, new(30 * s, y, b, b), "‹", GuestAction.GalleryPrevious, size: 70 * s);
            Button(g, new(W - 30 * s - b, y, b, b), "›", GuestAction.GalleryNext, size: 70 * s);
        }
        if (PrintStatus != null) Write(g, PrintStatus, new(0, H - 190 * s, W, 50 * s), 32 * s, Neon);
        float bw = 280 * s, by = H - 130 * s;
        bool print = GalleryCount > 0;
        // With no photos, Back is centred alone; otherwise it sits to the left of Print.
        Button(g, new(W / 2 - (print ? bw + 12 * s : bw / 2), by, bw, 92 * s), "Voltar", GuestAction.Back);
        if (print) Button(g, new(W / 2 + 12 * s, by, bw, 92 * s), "Imprimir", GuestAction.Print, accent: true);
    }

    // ---- Drawing helpers ----

    void Button(Graphics g, RectangleF r, string text, GuestAction action, int index = -1, bool accent = false, float size = 0)
    {
        // The corner radius is at most half the height, so short buttons become pills. Every
        // button adds its own hit, which is how anything drawn here becomes tappable.
        using (var path = Round(r, Math.Min(r.Height / 2, 26 * s))) Fill(g, path, accent ? Neon : Surface, Neon);
        Write(g, text, r, size > 0 ? size : Math.Min(r.Height * 0.38f, 40 * s), accent ? Ink : Color.White, StringAlignment.Center, true);
        hits.Add(new(action, r, text, index));
    }

    void Fill(Graphics g, GraphicsPath path, Color fill, Color line)
    {
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        // A colour with zero alpha, such as Color.Empty, skips the outline.
        if (line.A > 0) using (var pen = new Pen(line, Math.Max(1, 2.5f * s))) g.DrawPath(pen, path);
    }

    void Dim(Graphics g, int alpha)
    {
        using var brush = new SolidBrush(Color.FromArgb(alpha, Ink));
        // Covers one pixel beyond each edge of the logical area.
        g.FillRectangle(brush, -1, -1, W + 2, H + 2);
    }

    RectangleF Card(Graphics g, float width, float height)
    {
        // Centred on the logical screen; callers lay out their contents from the returned
        // rectangle.
        var r = new RectangleF((W - width) / 2, (H - height) / 2, width, height);
        using (var path = Round(r, 28 * s)) Fill(g, path, Color.FromArgb(250, Surface), Neon);
        return r;
    }

    // A centred text on a dark rounded band, wrapped at 80% of the width.
    void Pill(Graphics g, string text, float cy, float size, Color color)
    {
        // An empty message draws nothing, not even the band.
        if (text.Length == 0) return;
        using Font font = Face(size, true);
        using StringFormat format = Format(StringAlignment.Center, true);
        // Measured with wrapping at 80% of the width, then padded by 30·s on each side and 14·s
        // above and below.
        SizeF box = g.MeasureString(text, font, (int)(W * 0.8f), format);
        var r = new RectangleF((W - box.Width) / 2 - 30 * s, cy - box.Height / 2 - 14 * s, box.Width + 60 * s, box.Height + 28 * s);
        using (var path = Round(r, Math.Min(r.Height / 2, 40 * s))) Fill(g, path, Color.FromArgb(215, Ink), Color.FromArgb(150, Neon));
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, r, format);
    }

    // Large text drawn as a mark, with the dark halo of the animations.
    void Heading(Graphics g, string text, float size, float x, float y, Color color)
    {
        var sketch = new Sketch();
        // Font 0 is drawn with a half-black halo 0.12 × size wide.
        sketch.Text(text, 0, size, x, y, color, Color.FromArgb(130, Color.Black), 0.12f * size);
        Render(g, sketch);
    }

    float Write(Graphics g, string text, RectangleF r, float size, Color color, StringAlignment align = StringAlignment.Center, bool bold = false, bool wrap = false)
    {
        // Returns the box height, not the height of the drawn text, or 0 for empty text.
        if (text.Length == 0) return 0;
        if (!wrap)
        {
            // A single line that does not fit shrinks, down to 70%, before it is cut.
            using Font probe = Face(size, bold);
            float wide = g.MeasureString(text, probe).Width;
            // For example, text 500 wide in a 400-wide box is drawn at 0.8 × size; in a 300-wide
            // box the 0.6 is raised to 0.7, and the ellipsis cuts the rest.
            if (wide > r.Width) size *= Math.Max(0.7f, r.Width / wide);
        }
        using Font font = Face(size, bold);
        using StringFormat format = Format(align, wrap);
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, r, format);
        return r.Height;
    }

    float Tall(Graphics g, string text, float width, float size, bool bold)
    {
        if (text.Length == 0) return 0;
        using Font font = Face(size, bold);
        using StringFormat format = Format(StringAlignment.Center, true);
        // Two extra pixels stop the last wrapped line from being trimmed when the same text is
        // drawn into a box of this height.
        return g.MeasureString(text, font, (int)width, format).Height + 2;
    }

    /// <summary>
    /// The size is kept at 1 pixel or more, because Font rejects sizes that are not positive.
    /// </summary>
    static Font Face(float size, bool bold) => new(Sans, Math.Max(1, size), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Lines are always centred vertically in the box; only the horizontal alignment varies.
    /// </summary>
    static StringFormat Format(StringAlignment align, bool wrap) => new(wrap ? 0 : StringFormatFlags.NoWrap)
    {
        Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter
    };

    /// <summary>Draws the image into box: whole (fit) or covering it (fill), first cut to the
    /// shape (width/height) when given.</summary>
    static void Picture(Graphics g, Image image, RectangleF box, bool fill, float? shape = null)
    {
        RectangleF source = new(0, 0, image.Width, image.Height);
        // A shape first crops the image to a centred area with that width/height.
        if (shape is float aspect && aspect > 0) source = Inside(source, aspect);
        RectangleF target = fill ? box : Inside(box, source.Width / source.Height);
        // Fill crops the source to the box's shape instead of fitting it; for example, a 1920 ×
        // 1080 frame in a 1080 × 1920 box is drawn from its centred 607.5 × 1080 strip.
        if (fill) source = Inside(source, box.Width / box.Height);
        g.DrawImage(image, target, source, GraphicsUnit.Pixel);
    }

    /// <summary>The largest centred part of r with the given width/height.</summary>
    static RectangleF Inside(RectangleF r, float aspect) => r.Width / r.Height > aspect
        ? new(r.X + (r.Width - r.Height * aspect) / 2, r.Y, r.Height * aspect, r.Height)
        : new(r.X, r.Y + (r.Height - r.Width / aspect) / 2, r.Width, r.Width / aspect);

    GraphicsPath Round(RectangleF r, float radius) => Path(VPath.Round(r.X, r.Y, r.Width, r.Height, radius));

    /// <summary>
    /// A VPath's point and type lists become a GDI+ path one to one.
    /// </summary>
    static GraphicsPath Path(VPath path) => new(path.Points.ToArray(), path.Types.ToArray());

    static PointF[] Corners(RectangleF b) =>
        new[] { new PointF(b.Left, b.Top), new PointF(b.Right, b.Top), new PointF(b.Left, b.Bottom), new PointF(b.Right, b.Bottom) };

    /// <summary>
    /// Copies Matrix3x2 into GDI+ element order: the linear part first, then the translation.
    /// </summary>
    static Matrix Place(Matrix3x2 m) => new(m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);

    // ---- Marks ----

    /// <summary>The width of a text at size 100, as AttractLoop and MirrorShow expect.</summary>
    float Measure(string text, int font)
    {
        // Measured from the path outline at size 100, bold, in Sans, which are the units
        // AttractLoop and MirrorShow scale from.
        if (!widths.TryGetValue(text, out float width))
        {
            using var path = new GraphicsPath();
            path.AddString(text, Sans, (int)FontStyle.Bold, 100, PointF.Empty, StringFormat.GenericTypographic);
            width = text.Length == 0 ? 0 : path.GetBounds().Width;
            if (widths.Count > 256) widths.Clear();
            widths[text] = width;
        }
        return width;
    }

    static void Render(Graphics g, Sketch sketch)
    {
        var clips = new Stack<GraphicsState>();
        // A ClipMark with a path saves the state and narrows the clip; a ClipMark without one
        // restores the latest save; extra restores are ignored.
        foreach (Mark mark in sketch)
        {
            // A fill needs at least two points; shorter paths are skipped.
            if (mark is FillMark fill && fill.Path.Points.Count > 1)
            {
                using GraphicsPath path = Path(fill.Path);
                Tinted(g, path, fill.Tint);
            }
            else if (mark is LineMark line && line.Path.Points.Count > 1 && line.Width > 0)
            {
                using GraphicsPath path = Path(line.Path);
                using var pen = new Pen(line.Color, line.Width) { LineJoin = LineJoin.Round };
                g.DrawPath(pen, path);
            }
            else if (mark is TextMark text) Letters(g, text);
            else if (mark is PictureMark { Image: Image image } picture)
            {
                // Each picture is drawn under its own placement matrix, and the state is restored
                // so the matrix does not affect later marks.
                GraphicsState state = g.Save();
                using (Matrix m = Place(picture.Place)) g.MultiplyTransform(m);
                g.DrawImage(image, picture.Rect);
                g.Restore(state);
            }
            else if (mark is ClipMark { Path: { } clip })
            {
                clips.Push(g.Save());
                using GraphicsPath path = Path(clip);
                g.SetClip(path, CombineMode.Intersect);
            }
            else if (mark is ClipMark && clips.Count > 0) g.Restore(clips.Pop());
        }
        while (clips.Count > 0) g.Restore(clips.Pop());
    }

    static void Tinted(Graphics g, GraphicsPath path, Tint tint)
    {
        PointF p0 = tint.P0, p1 = tint.P1;
        if (tint.Kind == TintKind.Linear && p0 != p1)
        {
            // A GDI+ gradient repeats past its ends, so it is stretched over the whole shape with
            // the end colours held.
            float dx = p1.X - p0.X, dy = p1.Y - p0.Y, length = dx * dx + dy * dy, low = 0, high = 1;
            foreach (PointF c in Corners(path.GetBounds()))
            {
                // The corner's position along p0→p1, where 0 is p0 and 1 is p1.
                float t = ((c.X - p0.X) * dx + (c.Y - p0.Y) * dy) / length;
                low = Math.Min(low, t);
                high = Math.Max(high, t);
            }
            // The small margin keeps the bounding corners inside the brush ends, where its
            // repeating would show.
            low -= 0.01f;
            high += 0.01f;
            using var brush = new LinearGradientBrush(new PointF(p0.X + dx * low, p0.Y + dy * low), new PointF(p0.X + dx * high, p0.Y + dy * high), tint.A, tint.B);
            brush.InterpolationColors = new ColorBlend
            {
                Colors = new[] { tint.A, tint.A, tint.B, tint.B },
                Positions = new[] { 0, -low / (high - low), (1 - low) / (high - low), 1 }
            };
            g.FillPath(brush, path);
        }
        else if (tint.Kind == TintKind.Radial && tint.Radius > 0)
        {
            // The brush paints nothing outside its circle, so the circle reaches every corner of
            // the shape and the outer colour is held from Radius outwards.
            float reach = tint.Radius * 1.01f;
            foreach (PointF c in Corners(path.GetBounds()))
                reach = Math.Max(reach, (float)Math.Sqrt((c.X - p0.X) * (c.X - p0.X) + (c.Y - p0.Y) * (c.Y - p0.Y)) + 1);
            using var circle = new GraphicsPath();
            circle.AddEllipse(p0.X - reach, p0.Y - reach, 2 * reach, 2 * reach);
            using var brush = new PathGradientBrush(circle) { CenterPoint = p0 };
            brush.InterpolationColors = new ColorBlend
            {
                Colors = new[] { tint.B, tint.B, tint.A }, Positions = new[] { 0, 1 - tint.Radius / reach, 1 }
            };
            g.FillPath(brush, path);
        }
        else
        {
            // Also used for a linear tint whose two points coincide and for a radial tint without
            // a positive radius.
            using var solid = new SolidBrush(tint.A);
            g.FillPath(solid, path);
        }
    }

    /// <summary>A text mark: centred on its origin, the halo stroked under the fill.</summary>
    static void Letters(Graphics g, TextMark text)
    {
        // Sizes below half a pixel and empty strings draw nothing.
        if (text.Size < 0.5f || text.Text.Length == 0) return;
        using var path = new GraphicsPath();
        path.AddString(text.Text, Sans, (int)FontStyle.Bold, text.Size, PointF.Empty, StringFormat.GenericTypographic);
        RectangleF b = path.GetBounds();
        // Vertically the line box is centred, so every text sits on the same baseline.
        float half = text.Size * (Sans.GetCellAscent(FontStyle.Bold) + Sans.GetCellDescent(FontStyle.Bold)) / Sans.GetEmHeight(FontStyle.Bold) / 2;
        using (Matrix m = Place(text.Place))
        {
            // Prepended, so the centring shift applies first in text coordinates and the placement
            // matrix after it.
            m.Translate(-(b.Left + b.Width / 2), -half);
            path.Transform(m);
        }
        // The halo is stroked before the fill, so the letters cover the inner half of the stroke
        // and only the outer half shows.
        if (text.HaloWidth > 0 && text.Halo.A > 0)
            using (var pen = new Pen(text.Halo, text.HaloWidth) { LineJoin = LineJoin.Round }) g.DrawPath(pen, path);
        if (text.Color.A > 0)
            using (var brush = new SolidBrush(text.Color)) g.FillPath(brush, path);
    }
}
