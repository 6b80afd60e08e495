/*
 * Edits a deep copy of one event's JSON (name, countdown seconds, and a list of layouts, each with
 * a paper size, an optional frame image and photo slots) through WinForms controls, and saves that
 * copy with CloudClient.Save. Each control's change handler writes straight into the JSON node it
 * shows, and the Show* methods fill the controls back from the JSON under the loading flag so
 * those handlers do not fire back. The selection runs in one direction: a layout picks the slots
 * list, a slot picks the number boxes, and each step ends in Redraw, which rebuilds the preview
 * with Rendering.Compose. Frame images are uploaded as account assets and loaded back
 * asynchronously, and the result is dropped if another layout was chosen in the meantime.
 */
using System.Text.Json.Nodes;

namespace LedMirror;

/// <summary>
/// Edits an event's name, countdowns and layouts (paper, frame image and photo slots) with a live
/// preview of the chosen layout, and saves it to the account.
/// </summary>
public sealed class EventEditor : Form
{
    /// <summary>
    /// Pixel sizes sent as the paper when one is picked; a layout whose stored size matches none of
    /// these shows an empty paper box and keeps its stored size.
    /// </summary>
    static readonly (string Preset, int Width, int Height, string Text)[] papers =
    {
        ("4x6", 1200, 1800, "4x6 em pé (1200 × 1800)"), ("6x4", 1800, 1200, "4x6 deitado (1800 × 1200)"), ("2x6", 600, 1800, "Tira 2x6 (600 × 1800)")
    };
    /// <summary>
    /// Used to save the event and to upload and download frame assets.
    /// </summary>
    readonly CloudClient api;
    /// <summary>
    /// The edited copy; every handler writes here, and it is what Save sends.
    /// </summary>
    readonly EventRecord record;
    readonly TextBox name = Theme.Input(""), layoutName = Theme.Input("");
    /// <summary>
    /// Ranges: countdowns 0–60 whole seconds; X and Y 0–1; width 0.01–1; height 0.01–3.5; ratio
    /// 0.3–3.5. Values outside these are clamped on display by Set.
    /// </summary>
    readonly NumericUpDown first = Spin(0, 60, 0), others = Spin(0, 60, 0), x = Spin(0, 1, 3), y = Spin(0, 1, 3), width = Spin(0.01m, 1, 3), height = Spin(0.01m, 3.5m, 3), ratio = Spin(0.3m, 3.5m, 2);
    readonly ListBox layouts = Picker(), slots = Picker();
    readonly ComboBox paper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, BackColor = Theme.Surface, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(6, 2, 6, 6) };
    readonly Label frame = Theme.Label(""), status = Theme.Label("");
    readonly PictureBox preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
    /// <summary>
    /// Frame image scaled to at most 900 pixels on its longest side, owned by the editor: it is
    /// disposed when replaced, removed, or when the form closes.
    /// </summary>
    Image? background;
    /// <summary>
    /// Set while controls are filled from the JSON, so their change events do not write back.
    /// </summary>
    bool loading;
    JsonArray Layouts => JsonModel.Layouts(record.Event);
    /// <summary>
    /// With nothing selected (index −1) the first layout is used, so handlers that fire during list
    /// refills still get a layout.
    /// </summary>
    JsonObject Current => Layouts[Math.Max(0, layouts.SelectedIndex)]!.AsObject();
    JsonArray Slots => Current["slots"]!.AsArray();
    /// <summary>
    /// Null when no slot is selected, which disables the number boxes and makes their handlers do
    /// nothing.
    /// </summary>
    JsonObject? Slot => slots.SelectedIndex >= 0 ? Slots[slots.SelectedIndex]!.AsObject() : null;

    public EventEditor(CloudClient api, EventRecord record)
    {
        this.api = api;
        // Edits a copy, so "Cancelar" leaves the listed event as it was.
        this.record = record with { Event = record.Event.DeepClone().AsObject(), Assets = record.Assets.DeepClone().AsArray() };
        Text = "Evento · RalnoRio Espelho";
        ClientSize = new Size(1150, 760); MinimumSize = new Size(900, 600); Theme.Apply(this);
        var form = Theme.Flow(); form.Dock = DockStyle.Left; form.Width = 620;
        form.Controls.Add(Title("Evento"));
        form.Controls.Add(Row(Theme.Label("Nome"), name));
        form.Controls.Add(Row(Theme.Label("Contagem da 1ª foto (s)"), first, Theme.Label("Das outras (s)"), others));
        form.Controls.Add(Title("Layouts"));
        form.Controls.Add(Row(layouts, Theme.Button("+ Layout", (_, _) => AddLayout()), Theme.Button("Remover", (_, _) => RemoveLayout())));
        form.Controls.Add(Row(Theme.Label("Nome do layout"), layoutName));
        form.Controls.Add(Row(Theme.Label("Papel (300 dpi)"), paper));
        form.Controls.Add(Row(Theme.Label("Moldura"), Theme.Button("Escolher imagem…", async (_, _) => await ChooseFrame()), Theme.Button("Remover", (_, _) => { Current.Remove("background"); background?.Dispose(); background = null; Redraw(); }), frame));
        form.Controls.Add(Title("Fotos do layout"));
        form.Controls.Add(Row(slots, Theme.Button("+ Foto", (_, _) => { Slots.Add(JsonModel.NewSlot()); ShowSlots(Slots.Count - 1); }), Theme.Button("Remover", (_, _) => { if (Slot is { } s) { Slots.Remove(s); ShowSlots(Math.Min(slots.SelectedIndex, Slots.Count - 1)); } })));
        form.Controls.Add(Row(Theme.Label("X"), x, Theme.Label("Y"), y, Theme.Label("(frações da folha)")));
        form.Controls.Add(Row(Theme.Label("Largura"), width, Theme.Label("Altura"), height, Theme.Label("Formato L/A"), ratio));
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(16, 8, 16, 8), BackColor = Theme.Surface };
        var save = Theme.Button("Salvar", null, true);
        var cancel = Theme.Button("Cancelar", (_, _) => { DialogResult = DialogResult.Cancel; Close(); });
        bottom.Controls.Add(save); bottom.Controls.Add(cancel); bottom.Controls.Add(status);
        var side = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Theme.Surface };
        side.Controls.Add(preview); Controls.Add(side); Controls.Add(form); Controls.Add(bottom);
        CancelButton = cancel;
        foreach (var item in papers) paper.Items.Add(item.Text);
        name.Text = this.record.Event.Text("name");
        Set(first, JsonModel.Number(this.record.Event, "firstPhotoSeconds", 3)); Set(others, JsonModel.Number(this.record.Event, "otherPhotosSeconds", 3));
        name.TextChanged += (_, _) => this.record.Event["name"] = name.Text;
        first.ValueChanged += (_, _) => this.record.Event["firstPhotoSeconds"] = (int)first.Value;
        others.ValueChanged += (_, _) => this.record.Event["otherPhotosSeconds"] = (int)others.Value;
        layouts.SelectedIndexChanged += (_, _) => { if (!loading) ShowLayout(); };
        // The list item is replaced under loading, so any selection event raised by the
        // replacement does not run ShowLayout and overwrite the name box while the user types.
        layoutName.TextChanged += (_, _) => { if (loading) return; Current["name"] = layoutName.Text; loading = true; layouts.Items[layouts.SelectedIndex] = layoutName.Text; loading = false; };
        // Returns on index −1, which ShowLayout sets for an unlisted paper size, so showing such a
        // layout never overwrites its stored paper.
        paper.SelectedIndexChanged += (_, _) => { if (loading || paper.SelectedIndex < 0) return; var p = papers[paper.SelectedIndex]; Current["paper"] = JsonModel.Paper(p.Width, p.Height, p.Preset); Redraw(); };
        slots.SelectedIndexChanged += (_, _) => { if (!loading) ShowSlot(); };
        x.ValueChanged += (_, _) => { if (!loading && Slot is { } s) { s["x"] = (double)x.Value; Redraw(); } };
        y.ValueChanged += (_, _) => { if (!loading && Slot is { } s) { s["y"] = (double)y.Value; Redraw(); } };
        // Width and shape keep the width and derive the height; a typed height derives the width.
        width.ValueChanged += (_, _) => Shape(SlotShape.FromWidth((double)width.Value, (double)ratio.Value));
        ratio.ValueChanged += (_, _) => Shape(SlotShape.FromWidth((double)width.Value, (double)ratio.Value));
        height.ValueChanged += (_, _) => Shape(SlotShape.FromHeight((double)height.Value, (double)ratio.Value));
        save.Click += async (_, _) =>
        {
            // Disabling Save while the request runs stops a second click from sending the event
            // twice.
            save.Enabled = false; status.Text = "Salvando…";
            // A refused or failed save keeps the dialog open with every edit in place.
            try { await api.Save(this.record); DialogResult = DialogResult.OK; Close(); }
            catch (Exception ex) { status.Text = ""; Theme.Error(ex); }
            finally { if (!IsDisposed) save.Enabled = true; }
        };
        // Only the editor's own images are disposed here; the preview's image always comes from
        // Redraw.
        FormClosed += (_, _) => { background?.Dispose(); preview.Image?.Dispose(); };
        // Fills the layout list, selects the first layout and, through ShowLayout, fills the rest
        // of the controls.
        ShowLayouts(0);
    }

    static Label Title(string text) => new() { Text = text, ForeColor = Theme.Neon, Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Margin = new Padding(6, 14, 6, 2) };

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        // Labels are lowered to the middle of taller buttons.
        int top = controls.Any(c => c is Button) ? 14 : 6;
        foreach (var control in controls) { if (control is Label label) label.Margin = new Padding(6, top, 2, 4); row.Controls.Add(control); }
        return row;
    }

    static NumericUpDown Spin(decimal min, decimal max, int decimals) => new()
    {
        Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.01m, Width = 80,
        BackColor = Theme.Surface, ForeColor = Color.White, Margin = new Padding(6, 2, 6, 6)
    };

    static ListBox Picker() => new() { Width = 260, Height = 90, BackColor = Theme.Surface, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(6) };

    /// <summary>
    /// Clamps before assigning, because NumericUpDown rejects values outside its range; for
    /// example, a stored firstPhotoSeconds of 90 is shown as 60.
    /// </summary>
    static void Set(NumericUpDown box, double value) => box.Value = Math.Min(box.Maximum, Math.Max(box.Minimum, (decimal)value));

    /// <summary>
    /// Reads a frame scaled down to preview size, so the file is not kept open.
    /// </summary>
    static Image Open(string file)
    {
        using var source = Image.FromFile(file);
        // For example, a 3000 × 2000 frame gives scale 0.3 and a 900 × 600 copy, while a 600 × 400
        // frame keeps scale 1; the copy is always a new Bitmap, so disposing the source releases
        // the file.
        float scale = Math.Min(1F, 900F / Math.Max(source.Width, source.Height));
        return new Bitmap(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
    }

    void ShowLayouts(int index)
    {
        // Clearing and refilling the list raises selection events, which loading suppresses;
        // ShowLayout is then called once, explicitly.
        loading = true;
        layouts.Items.Clear();
        foreach (var layout in Layouts) layouts.Items.Add(layout!.Text("name"));
        layouts.SelectedIndex = index;
        loading = false;
        ShowLayout();
    }

    void ShowLayout()
    {
        loading = true;
        layoutName.Text = Current.Text("name");
        // Missing paper dimensions default to 1200 × 1800.
        int w = (int)JsonModel.Number(Current["paper"]!, "widthPixels", 1200), h = (int)JsonModel.Number(Current["paper"]!, "heightPixels", 1800);
        paper.SelectedIndex = Array.FindIndex(papers, p => p.Width == w && p.Height == h);
        loading = false;
        // The old frame is dropped at once, so until LoadBackground finishes the preview is drawn
        // without a frame.
        background?.Dispose(); background = null;
        ShowSlots(Slots.Count > 0 ? 0 : -1);
        // Not awaited; LoadBackground catches its own errors and shows them in the status label.
        _ = LoadBackground();
    }

    void ShowSlots(int index)
    {
        loading = true;
        slots.Items.Clear();
        for (int i = 0; i < Slots.Count; i++) slots.Items.Add($"Foto {i + 1}");
        slots.SelectedIndex = index;
        loading = false;
        ShowSlot();
    }

    void ShowSlot()
    {
        loading = true;
        // Without a selected slot, all five boxes are disabled.
        foreach (var box in new[] { x, y, width, height, ratio }) box.Enabled = Slot is not null;
        if (Slot is { } s)
        {
            // A slot with no size gets width 0.8, and with no height it is square. For example,
            // size 0.8 and height 0.4 show a ratio of 2.
            double w = s.Number("size", .8), h = s.Number("height", w);
            Set(x, s.Number("x")); Set(y, s.Number("y")); Set(width, w); Set(height, h); Set(ratio, SlotShape.Clamp(w / h));
        }
        loading = false;
        Redraw();
    }

    void Shape((double width, double height) shape)
    {
        // Ignores the updates that ShowSlot makes while filling the boxes, and does nothing when
        // no slot is selected.
        if (loading || Slot is not { } s) return;
        s["size"] = shape.width; s["height"] = shape.height;
        // The ratio box is left as typed; only width and height are refreshed with the derived
        // pair.
        loading = true; Set(width, shape.width); Set(height, shape.height); loading = false;
        Redraw();
    }

    void AddLayout()
    {
        // Starts from count + 1 and moves past names already in use. With "Layout 1" and "Layout
        // 3", n starts at 3, which is taken, so the new layout is "Layout 4".
        int n = Layouts.Count + 1;
        while (Layouts.Any(l => l!.Text("name") == $"Layout {n}")) n++;
        Layouts.Add(JsonModel.NewLayout($"Layout {n}"));
        ShowLayouts(Layouts.Count - 1);
    }

    void RemoveLayout()
    {
        // CaptureForm and GuestFlow need at least one layout.
        if (Layouts.Count < 2) { MessageBox.Show("O evento precisa de pelo menos um layout."); return; }
        int index = layouts.SelectedIndex;
        Layouts.RemoveAt(index);
        // Keeps the same position, or the new last item when the last one was removed; for
        // example, removing index 2 of three selects index 1.
        ShowLayouts(Math.Min(index, Layouts.Count - 1));
    }

    async Task LoadBackground()
    {
        // Captured before the download, so the check after the await can tell whether the
        // selection moved on.
        var layout = Current;
        string path = layout.Text("background");
        if (path.Length == 0) return;
        try
        {
            // The layout stores only the asset path; the asset record with that path is looked up
            // among the event's assets, and a missing one is reported in the status label.
            var asset = record.Assets.FirstOrDefault(a => JsonModel.Text(a!, "path") == path)?.AsObject() ?? throw new IOException("A moldura não foi encontrada.");
            var image = Open(await api.Asset(asset));
            // Another layout may have been chosen during the download.
            if (layout != Current || layout.Text("background") != path) { image.Dispose(); return; }
            background?.Dispose(); background = image; Redraw();
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Uploads the image under "&lt;event id&gt;/media/&lt;file name&gt;", replacing an asset with that
    /// path, and makes it the chosen layout's background.
    /// </summary>
    async Task ChooseFrame()
    {
        using var dialog = new OpenFileDialog { Filter = "Imagem PNG ou JPEG|*.png;*.jpg;*.jpeg" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Files with the same name in the same event map to the same path, so choosing one again
        // replaces the earlier asset.
        string file = dialog.FileName, path = $"{record.Id}/media/{Path.GetFileName(file)}";
        // The whole form is disabled during the upload, so the layout cannot change before the
        // result is assigned to Current.
        Enabled = false; status.Text = "Enviando moldura…";
        Image? image = null;
        try
        {
            // Opened first, so a file that is not an image is never uploaded.
            image = Open(file);
            // Only a .png extension, in any letter case, is sent as image/png; any other extension
            // is sent as image/jpeg.
            var asset = await api.UploadAsset(path, file, Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            int at = record.Assets.ToList().FindIndex(a => JsonModel.Text(a!, "path") == path);
            // Replaces the asset in place when one with this path exists, so the asset list holds
            // a single entry per path.
            if (at >= 0) record.Assets[at] = asset; else record.Assets.Add(asset);
            Current["background"] = path;
            // The swap gives the image to background and sets the local variable to null, so the
            // Dispose in finally only frees the image after a failed upload.
            background?.Dispose(); (background, image) = (image, null);
        }
        catch (Exception ex) { Theme.Error(ex); }
        finally { image?.Dispose(); Enabled = true; status.Text = ""; Redraw(); }
    }

    void Redraw()
    {
        string path = Current.Text("background");
        frame.Text = path.Length > 0 ? Path.GetFileName(path) : "sem moldura";
        // The old image is disposed only after the PictureBox holds the new one, so it is never
        // asked to paint a disposed image.
        var old = preview.Image;
        // Draws with no photos and placeholders turned on, at 700 (passed to Compose), using the
        // frame currently held in background.
        try { preview.Image = Rendering.Compose(Current, background, Array.Empty<Bitmap>(), placeholders: true, 700); }
        catch (Exception ex) { preview.Image = null; status.Text = ex.Message; }
        old?.Dispose();
    }
}
