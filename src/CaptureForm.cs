/*
 * Runs the full-screen guest booth window. A 33 ms timer pulls camera preview frames into a
 * GuestCanvas, and the canvas's ActionRequested events go through HandleAction, which moves the
 * GuestFlow between its pages and drives the operator panels. A capture counts down for each photo
 * slot and snapshots the camera. It writes every original and the composed montage into a new job
 * directory through Store, then shows the result, can print it, and starts a cloud sync. While the
 * result page is open, Tick rereads the job's capture.json about once a second to build a share QR
 * code, and retries the upload queue at most every 15 seconds. Camera starts are chained through
 * cameraStart so they run one after another, and the printingNow, warming and syncingResult flags
 * stop overlapping work from starting.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace LedMirror;

/// <summary>
/// Owns the bitmaps it hands to the canvas: result, qr, gallery image, layout previews and history
/// thumbnails. The camera is disposed in FormClosing and the bitmaps in FormClosed, so the canvas
/// must stop pointing at a bitmap before it is disposed elsewhere.
/// </summary>
public sealed class CaptureForm : Form
{
    readonly CameraFeed camera = new();
    readonly GuestFlow flow = new();
    readonly CloudClient api;
    readonly EventRecord record;
    readonly UploadQueue queue;
    readonly Printing printing;
    readonly BoothSettings settings = BoothSettings.Load();
    readonly GuestCanvas canvas;
    /// <summary>
    /// 33 ms gives about 30 ticks a second. A WinForms timer ticks on the UI thread, so Tick can
    /// update the canvas directly.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    /// <summary>
    /// The most recent queued camera start. PrepareCamera chains each new start onto it.
    /// </summary>
    Task? cameraStart;
    /// <summary>
    /// Builds the open operator panel. It is called again after every row change so the rows show
    /// the new values; it is null when no panel is open.
    /// </summary>
    Func<OperatorPanel>? panel;
    /// <summary>
    /// Looks up the layout at flow.LayoutIndex on every access, so it always follows the current
    /// selection in the event JSON.
    /// </summary>
    JsonObject SelectedLayout => JsonModel.Layouts(record.Event)[flow.LayoutIndex].AsObject();
    List<CameraDevice> cameras = new();
    /// <summary>
    /// Deadline after which Tick clears the home-page message in non-touch mode.
    /// </summary>
    DateTime messageUntil;
    List<string> galleryFiles = new();
    int galleryIndex;
    /// <summary>
    /// Generation counter for gallery loads. A load that finishes after this has moved on throws
    /// its bitmap away instead of showing it.
    /// </summary>
    int galleryLoad;
    Bitmap? galleryImage;
    /// <summary>
    /// Set as a side effect of the Print condition in HandleAction. ConfirmPrint reads it to choose
    /// between the gallery file and the current result.
    /// </summary>
    bool printGallery;
    /// <summary>
    /// The shortcut waiting for a key press, or null when no key is being recorded.
    /// </summary>
    Shortcut? recording;
    string? shortcutNote;
    /// <summary>
    /// closing blocks late async work from touching the canvas; printingNow and warming block
    /// re-entry during a print or a camera warm-up; syncingResult stops two syncs from overlapping.
    /// </summary>
    bool closing, printingNow, syncingResult, warming;
    string? startedCamera, jobDir, lastIssue;
    string? shareUrl;
    Bitmap? result, qr;
    DateTime nextPoll, nextSync;
    /// <summary>
    /// Device name of the display whose rotation Windows changed. It is restored on close, or when
    /// the operator switches to in-app drawing.
    /// </summary>
    string? rotatedScreen;

    public CaptureForm(CloudClient api, EventRecord record, UploadQueue queue, Printing printing)
    {
        this.api = api;
        this.record = record;
        this.queue = queue;
        this.printing = printing;
        Text = $"{record} · RalnoRio Espelho";
        Theme.Apply(this);
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        // PrinterDriver clears TopMost for a moment so the Windows printer dialog is not hidden
        // behind this window.
        TopMost = true;
        KeyPreview = true;
        canvas = new GuestCanvas(flow, record)
        {
            Touch = settings.Touch, FillCamera = settings.CameraFill, KeyOf = settings.Key
        };
        Controls.Add(canvas);
        // The guards at the top of HandleAction are what keep a second action from overlapping a
        // capture or print that is still running.
        canvas.ActionRequested += async (action, index) => await HandleAction(action, index);
        canvas.KeyRecorded += RecordKey;
        // Só reabre a escolha da impressora gravada se ela ainda está instalada.
        if (!printing.IsSelected && settings.PrinterName is string saved && Printing.Installed().Contains(saved))
            try { printing.Select(saved); } catch (Exception ex) { lastIssue = ex.Message; }
        timer.Tick += (_, _) => Tick();
        // ApplyScreen needs the window handle, so it runs on Shown. The timer starts before the
        // camera so frames appear as soon as they arrive. The camera panel opens first so the
        // operator picks a camera, and artwork and history load in the background; both catch
        // their own errors.
        Shown += (_, _) =>
        {
            ApplyScreen();
            canvas.Focus();
            timer.Start();
            PrepareCamera(quiet: true);
            RefreshCameras();
            OpenPanel(CameraPanel);
            _ = LoadArtwork();
            _ = LoadHistory();
        };
        FormClosing += (_, e) =>
        {
            // Closing is refused mid-capture or mid-print, because the camera and the bitmaps
            // those operations use would be disposed under them.
            if (flow.Page == GuestPage.Capturing || printingNow) { e.Cancel = true; return; }
            // Set before disposal so async loads that finish later dispose their results instead
            // of writing to the canvas.
            closing = true;
            timer.Stop();
            camera.Dispose();
        };
        FormClosed += (_, _) =>
        {
            if (rotatedScreen != null)
            {
                // Errors are swallowed so the remaining disposals still run.
                try { DisplayRotation.Restore(rotatedScreen); } catch { }
            }
            result?.Dispose();
            qr?.Dispose();
            // Layout slots can hold null entries, hence the conditional dispose.
            foreach (var image in canvas.LayoutImages) image?.Dispose();
            foreach (var image in canvas.History) image.Dispose();
            galleryImage?.Dispose();
            timer.Dispose();
        };
    }

    /// <summary>
    /// Handles one canvas action in priority order. An open operator panel takes every action
    /// first; otherwise the action is matched against the current page and overlays. The canvas is
    /// repainted at the end unless the form has been disposed.
    /// </summary>
    async Task HandleAction(GuestAction action, int index)
    {
        // Shutter and non-touch Start run the whole capture inside this method, so without this
        // guard a second press could start a capture in parallel.
        if (closing || printingNow || flow.Page == GuestPage.Capturing) return;
        if (canvas.Panel is { } active)
        {
            // PanelUp passes step 0 (activate), PanelPrevious -1 and PanelNext +1. These are the
            // step values the Choice rows add to their current index.
            if (action is GuestAction.PanelUp or GuestAction.PanelPrevious or GuestAction.PanelNext)
            {
                if (index >= 0 && index < active.Rows.Count)
                {
                    try { active.Rows[index].Change(action == GuestAction.PanelPrevious ? -1 : action == GuestAction.PanelNext ? 1 : 0); }
                    catch (Exception ex) { lastIssue = ex.Message; }
                }
                // The panel is rebuilt so labels show the changed settings. If the row called
                // OpenPanel, panel already points to the new builder, so the new panel is the one
                // rebuilt.
                if (panel != null && !closing) canvas.Panel = panel();
            }
            else if (action is GuestAction.PanelClose or GuestAction.Back or GuestAction.PanelConfirm)
            {
                // A panel's own Back delegate, such as the shortcuts panel returning to settings,
                // takes priority over closing the panel.
                if (active.Back != null) active.Back(); else ClosePanel();
            }
        }
        else if (action == GuestAction.Start && !settings.Touch)
        {
            // Totem sem toque: o atendimento corre do começo ao fim sozinho. Escolhe o primeiro layout
            // e vai para a câmera; depois da última foto a montagem aparece sozinha e imprime se
            // estiver configurada.
            if (flow.Start())
            {
                // Continues only when SelectLayout returns true for the first layout, given the
                // layout count.
                if (flow.SelectLayout(0, JsonModel.Layouts(record.Event).Count))
                {
                    canvas.Message = "";
                    canvas.PhotoNumber = 1;
                    canvas.PhotoCount = SelectedLayout["slots"]!.AsArray().Count;
                    await PrepareCamera(quiet: true);
                    await CapturePhotos();
                }
                // Se as fotos não saírem, a pessoa volta ao começo.
                if (flow.Page is GuestPage.Camera or GuestPage.Capturing)
                {
                    // Steps back until the flow reaches Home or refuses to go back. The capture's
                    // error message stays on Home for 8 seconds, until Tick clears it.
                    while (flow.Back() && flow.Page != GuestPage.Home) { }
                    messageUntil = DateTime.UtcNow.AddSeconds(8);
                }
            }
        }
        else if (action == GuestAction.Start && settings.Touch)
        {
            // Com toque, tocar na tela é o que começa a sessão.
            if (flow.Start())
            {
                canvas.Message = "";
                // Um atendimento novo começa sempre dos layouts, não onde a pessoa anterior parou.
                canvas.ResetScroll();
            }
        }
        else if (action == GuestAction.SelectLayout && flow.SelectLayout(index, JsonModel.Layouts(record.Event).Count))
        {
            // Touch path: the guest picked a layout, and the camera is prepared non-quietly so its
            // status messages reach the screen.
            canvas.Message = "Prepare seu sorriso.";
            canvas.PhotoNumber = 1;
            canvas.PhotoCount = SelectedLayout["slots"]!.AsArray().Count;
            await PrepareCamera();
        }
        else if (action == GuestAction.Back)
        {
            // Back closes the innermost overlay first, in this order: copies picker, gallery,
            // share sheet. After that comes the page step.
            if (canvas.Copies != null)
                canvas.Copies = null;
            else if (canvas.GalleryOpen) CloseGallery();
            else if (canvas.ShowShare) canvas.ShowShare = false;
            else if (!settings.Touch && flow.Page == GuestPage.Result) { if (flow.Done()) ClearGuestResult(); }
            else if (flow.Back())
            { canvas.Message = ""; if (flow.Page == GuestPage.Camera) canvas.PhotoNumber = 1; if (flow.Page == GuestPage.Home) ClearGuestResult(); }
        }
        else if (action == GuestAction.Shutter) await CapturePhotos();
        else if (action == GuestAction.Settings) { RefreshCameras(); OpenPanel(SettingsPanel); }
        else if (action == GuestAction.Print
                 && (canvas.GalleryOpen ? (galleryFiles.Count > 0 && (printGallery = true))
                                        : (result != null && !(printGallery = false))))
        {
            // Opens the copies picker with one copy.
            if (printing.IsConfigured) canvas.Copies = 1;
            else
            {
                // Clicar em imprimir uma foto e a impressora não responder parece o botão estar morto.
                lastIssue = "Nenhuma impressora no Windows. Instale uma ou escolha em Configurações → Impressora.";
                canvas.PrintStatus = "Impressora não configurada.";
                // The guest-facing message is only for printing a result on a touch booth; gallery
                // printing reports only through PrintStatus.
                if (settings.Touch && !printGallery)
                    canvas.Message = "Chame o responsável para preparar a impressão.";
            }
        }
        else if (action == GuestAction.SetCopies && canvas.Copies != null)
            canvas.Copies = Math.Clamp(index, 1, 100);
        else if (action == GuestAction.FewerCopies && canvas.Copies is int fewer)
            canvas.Copies = Math.Max(1, fewer - 1);
        else if (action == GuestAction.MoreCopies && canvas.Copies is int more)
            canvas.Copies = Math.Min(100, more + 1);
        else if (action == GuestAction.ConfirmPrint && canvas.Copies is int quantity)
        {
            // The picker closes before the print starts so it is not left on screen during the
            // job.
            canvas.Copies = null;
            if (printGallery) await PrintGallery(quantity);
            else await PrintResult(quantity, quiet: !settings.Touch);
        }
        else if (action == GuestAction.Gallery) await OpenGallery();
        else if (action == GuestAction.GalleryPrevious) await ShowGallery(galleryIndex - 1);
        else if (action == GuestAction.GalleryNext) await ShowGallery(galleryIndex + 1);
        else if (action == GuestAction.Share) { PollResult(); canvas.ShowShare = true; _ = SyncResult(); }
        else if (action == GuestAction.Done)
        { if (flow.Done()) ClearGuestResult(); }
        // The awaits above can outlast the form, hence the IsDisposed check.
        if (!IsDisposed) canvas.Invalidate();
    }

    // Com `RotateInApp` a tela do visitante é desenhada virada pelo aplicativo e o Windows fica como
    // está; senão o Windows gira a tela e, se isso falhar, o aplicativo passa a desenhar virado.
    void ApplyScreen()
    {
        // Once a display has been rotated, the same device stays the target.
        string device = rotatedScreen ?? Screen.FromControl(this).DeviceName;
        bool drawInApp = settings.RotateInApp;
        if (drawInApp)
        {
            // Switching to in-app drawing first undoes any rotation Windows applied earlier.
            if (rotatedScreen != null) { try { DisplayRotation.Restore(rotatedScreen); } catch { } rotatedScreen = null; }
        }
        else try
        {
            // The device is recorded only when Apply returns true, so FormClosed restores only a
            // rotation this form made.
            if (DisplayRotation.Apply(device, settings.ScreenVertical, settings.ScreenFlipped)) rotatedScreen = device;
        }
        catch (Exception ex) { lastIssue = ex.Message + " A tela do visitante está sendo desenhada virada pelo aplicativo."; drawInApp = true; }
        // Going to Normal before setting Bounds and maximizing again fits the window to the
        // display's current bounds, which change when Windows rotates the screen.
        WindowState = FormWindowState.Normal;
        Rectangle bounds = Screen.FromHandle(Handle).Bounds;
        Bounds = bounds;
        WindowState = FormWindowState.Maximized;
        // Turn stays 0 when Windows handles the rotation; otherwise it comes from the orientation
        // flags and the screen size.
        canvas.Turn = drawInApp
            ? DisplayRotation.CanvasTurn(settings.ScreenVertical, settings.ScreenFlipped, bounds.Width, bounds.Height)
            : 0;
        // The canvas dimensions may have changed, so scroll positions from before are no longer
        // valid.
        canvas.ResetScroll();
        canvas.Invalidate();
    }

    void OpenPanel(Func<OperatorPanel> build)
    {
        // The builder is kept so HandleAction and RecordKey can rebuild the panel after a change.
        panel = build;
        canvas.Panel = build();
        canvas.Invalidate();
    }

    void ClosePanel()
    {
        panel = null;
        canvas.Panel = null;
        // Clears a pending shortcut recording so it does not outlive the panel.
        recording = null;
        canvas.Recording = false;
        shortcutNote = null;
        // O painel pode ligar ou desligar o toque; a tela que aparece depois é a do modo certo.
        canvas.Touch = settings.Touch;
        // A câmera escolhida no painel é ligada ao fechar.
        PrepareCamera(quiet: flow.Page != GuestPage.Camera);
        canvas.Focus();
    }

    void RefreshCameras()
    {
        try { cameras = CameraDevices.List(); }
        catch (Exception ex) { lastIssue = ex.Message; cameras = new(); }
    }

    /// <summary>
    /// The saved camera id if that device is still listed, else the first device; null only when no
    /// camera is listed.
    /// </summary>
    CameraDevice? ChosenCamera =>
        cameras.FirstOrDefault(d => d.Id == settings.CameraId) ?? cameras.FirstOrDefault();

    void UseCamera(CameraDevice device)
    {
        settings.CameraId = device.Id;
        settings.Save();
        // Na hora: o espelho mostra a imagem da câmera escolhida.
        PrepareCamera(quiet: true);
    }

    // Índice circular, também para passos negativos.
    static int Wrap(int value, int count) => ((value % count) + count) % count;

    /// <summary>
    /// One button per listed device, with the selected one highlighted, followed by refresh and
    /// "more settings" buttons. Pressing a device switches the live preview at once through
    /// UseCamera.
    /// </summary>
    OperatorPanel CameraPanel()
    {
        var rows = new List<PanelRow>();
        CameraDevice? selected = ChosenCamera;
        foreach (var device in cameras)
            rows.Add(new(PanelKind.Button, device.Name, "", _ => UseCamera(device), device == selected));
        rows.Add(new(PanelKind.Button, "Atualizar lista de câmeras", "", _ => RefreshCameras()));
        rows.Add(new(PanelKind.Button, "Mais configurações", "", _ => { RefreshCameras(); OpenPanel(SettingsPanel); }));
        string description = cameras.Count == 0
            ? "Nenhuma câmera encontrada. Conecte a webcam e toque em Atualizar."
            : camera.Error ?? "Veja a imagem ao fundo e toque na câmera do espelho.";
        return new OperatorPanel("Escolha a câmera", description, rows, "Começar");
    }

    /// <summary>
    /// The current indices (cam, screen, printer) are captured when the panel is built. Because
    /// HandleAction rebuilds the panel after every change, each step starts from the fresh values.
    /// </summary>
    OperatorPanel SettingsPanel()
    {
        static string On(bool value) => value ? "Ligado" : "Desligado";
        string[] screenModes = { "Horizontal", "Vertical", "Vertical (outro lado)" };
        // Index 0 is horizontal, 1 vertical and 2 vertical flipped, matching screenModes.
        int screen = settings.ScreenVertical == false ? 0 : settings.ScreenFlipped ? 2 : 1;
        var printers = Printing.Installed();
        // -1 when the current printer is not installed. Stepping then wraps from -1: with 3
        // printers, next gives Wrap(0, 3) = 0 and previous gives Wrap(-2, 3) = 1.
        int printer = printers.IndexOf(printing.PrinterName);
        CameraDevice? selected = ChosenCamera;
        // cam is 0 when no camera is chosen, so stepping from an empty choice still lands on a
        // valid index after RefreshCameras.
        int cam = selected == null ? 0 : cameras.IndexOf(selected);
        var rows = new List<PanelRow>
        {
            new(PanelKind.Choice, "Câmera do espelho", selected?.Name ?? "Nenhuma encontrada",
                step => { RefreshCameras(); if (cameras.Count > 0) UseCamera(cameras[Wrap(cam + step, cameras.Count)]); }),
            new(PanelKind.Choice, "Posição da câmera", settings.Rotation == 0 ? "Sem rotação" : $"Girar {settings.Rotation}°",
                step => { settings.Rotation = Wrap(settings.Rotation / 90 + step, 4) * 90; settings.Save(); }),
            new(PanelKind.Toggle, "Câmera preenchendo a tela (com zoom)", On(settings.CameraFill),
                _ => { settings.CameraFill = !settings.CameraFill; settings.Save(); canvas.FillCamera = settings.CameraFill; }),
            new(PanelKind.Toggle, "Prévia como espelho", On(settings.MirrorPreview),
                _ => { settings.MirrorPreview = !settings.MirrorPreview; settings.Save(); }),
            new(PanelKind.Choice, "Orientação da tela", screenModes[screen], step => SetScreen(Wrap(screen + step, 3))),
            new(PanelKind.Button, "Girar tela (vertical ⇄ horizontal)", "",
                _ => SetScreen(screen == 0 ? (settings.ScreenFlipped ? 2 : 1) : 0)),
            new(PanelKind.Choice, "Como girar (use o aplicativo se a TV não virar)",
                settings.RotateInApp ? "Desenhado pelo aplicativo" : "Pelo Windows",
                _ => { settings.RotateInApp = !settings.RotateInApp; settings.Save(); ApplyScreen(); }),
            new(PanelKind.Choice, printing.IsSelected ? "Impressora" : "Impressora (padrão do Windows)",
                printer >= 0 ? printers[printer] : printers.Count > 0 ? "Nenhuma escolhida (use ‹ ›)" : "Nenhuma encontrada",
                step =>
                {
                    if (printers.Count == 0) return;
                    string chosen = printers[Wrap(printer + step, printers.Count)];
                    printing.Select(chosen);
                    settings.PrinterName = chosen;
                    settings.Save();
                }),
            new(PanelKind.Button, "Papel e ajustes da impressora (janela do Windows)", "", _ => PrinterDriver()),
            new(PanelKind.Button, "Atalhos do teclado", "", _ => OpenPanel(ShortcutsPanel)),
            new(PanelKind.Toggle, "Imprimir cada montagem automaticamente", On(settings.AutoPrint),
                _ => { settings.AutoPrint = !settings.AutoPrint; settings.Save(); }),
            new(PanelKind.Toggle, "Espelho falante na contagem (animação)", On(settings.Animation),
                _ => { settings.Animation = !settings.Animation; settings.Save(); }),
            new(PanelKind.Toggle, "Tela com toque (totem com botões)", On(settings.Touch),
                _ => { settings.Touch = !settings.Touch; settings.Save(); }),
            new(PanelKind.Button, "Encerrar atendimento", "", _ => Close()),
        };
        // The latest lastIssue appears as the panel description, so this is where errors caught
        // elsewhere become visible.
        return new OperatorPanel("Configurações", lastIssue, rows, "Voltar");
    }

    /// <summary>
    /// One row per Shortcut value. The row being recorded is highlighted and shows a prompt instead
    /// of its key name.
    /// </summary>
    OperatorPanel ShortcutsPanel()
    {
        var rows = new List<PanelRow>();
        foreach (Shortcut shortcut in Enum.GetValues<Shortcut>())
        {
            rows.Add(new(PanelKind.Button, "Atalho: " + Shortcuts.Label(shortcut),
                recording == shortcut ? "Pressione a tecla…" : Shortcuts.KeyName(settings.Key(shortcut)),
                _ => { recording = shortcut; canvas.Recording = true; shortcutNote = null; },
                recording == shortcut));
        }
        rows.Add(new(PanelKind.Button, "Voltar aos atalhos padrão", "", _ =>
        {
            // ToDictionary builds a new dictionary, so later edits do not change
            // Shortcuts.Defaults.
            settings.ShortcutKeys = Shortcuts.Defaults.ToDictionary(p => p.Key, p => p.Value);
            settings.Save();
            recording = null;
            canvas.Recording = false;
            shortcutNote = "Atalhos padrão restaurados.";
        }));
        // The Back delegate ends any recording and returns to the settings panel instead of
        // closing the panels.
        return new OperatorPanel("Atalhos do teclado", shortcutNote ?? "Toque no atalho e depois pressione a tecla desejada. Esc cancela.", rows, "Voltar", () =>
        {
            recording = null;
            canvas.Recording = false;
            shortcutNote = null;
            OpenPanel(SettingsPanel);
        });
    }

    /// <summary>
    /// Handles a key reported by the canvas and does nothing unless a shortcut is being recorded.
    /// Each handled key rebuilds the panel so the row text and note update.
    /// </summary>
    void RecordKey(int key)
    {
        if (recording is not { } shortcut) return;
        // Escape cancels recording without changing the key.
        if (key == Shortcuts.Escape)
        {
            recording = null;
            canvas.Recording = false;
            shortcutNote = null;
        }
        else if (key is 16 or 17 or 18 or 91 or 92)
        {
            // Shift, Control, Alt e a tecla do Windows são modificadores: apertá-los sozinhos não
            // conta como o atalho e não deve fechar a espera de uma tecla de verdade.
            return;
        }
        else if (Shortcuts.Conflict(settings.Key, shortcut, key) is string message)
        {
            // On a conflict recording stays active, so the operator can press another key right
            // away.
            shortcutNote = message;
        }
        else
        {
            settings.ShortcutKeys[shortcut] = key;
            settings.Save();
            recording = null;
            canvas.Recording = false;
            shortcutNote = $"\"{Shortcuts.Label(shortcut)}\" agora é {Shortcuts.KeyName(key)}.";
        }
        if (panel != null) canvas.Panel = panel();
        canvas.Invalidate();
    }

    /// Abre a galeria e mostra a primeira montagem salva do evento.
    async Task OpenGallery()
    {
        // The gallery opens empty at once and is filled after the file list arrives.
        canvas.GalleryOpen = true;
        canvas.PrintStatus = null;
        canvas.GalleryCount = 0;
        canvas.GalleryIndex = 0;
        canvas.Invalidate();
        try
        {
            string owner = api.Session.Owner, eventId = record.Id;
            // Listing runs on the thread pool. Owner and event id are copied first so the
            // background lambda does not read form state.
            galleryFiles = await Task.Run(() => Store.Montages(owner, eventId));
        }
        catch (Exception ex) { lastIssue = ex.Message; galleryFiles = new(); }
        // The gallery may have been closed while the list was loading.
        if (!canvas.GalleryOpen || closing) return;
        canvas.GalleryCount = galleryFiles.Count;
        await ShowGallery(0);
    }

    /// <summary>
    /// Shows the montage at a wrapped index. For example, index -1 with 5 files shows file 4, so
    /// previous and next cycle.
    /// </summary>
    async Task ShowGallery(int index)
    {
        if (!canvas.GalleryOpen || galleryFiles.Count == 0) { canvas.Invalidate(); return; }
        galleryIndex = Wrap(index, galleryFiles.Count);
        canvas.GalleryIndex = galleryIndex;
        // Taking a new generation marks any load still running as stale.
        int load = ++galleryLoad;
        string file = galleryFiles[galleryIndex];
        // A imagem é lida e reduzida fora da interface; o arquivo fecha logo depois.
        int side = Math.Max(canvas.Width, canvas.Height) * 3 / 4;
        canvas.Invalidate();
        Bitmap? image = null;
        try { image = await Task.Run(() => { using var source = Image.FromFile(file); return Scaled(source, side); }); }
        catch (Exception ex) { lastIssue = ex.Message; }
        // A newer load, a closed gallery or a closing form wins. The image is dropped so it is not
        // shown over newer state.
        if (load != galleryLoad || !canvas.GalleryOpen || closing)
        { image?.Dispose(); return; }
        Bitmap? previous = galleryImage;
        galleryImage = image;
        canvas.GalleryImage = image;
        // The old image is disposed only after the canvas points to the new one, so the canvas
        // never holds a disposed bitmap.
        previous?.Dispose();
        canvas.Invalidate();
    }

    void CloseGallery()
    {
        canvas.GalleryOpen = false;
        // Bumping the generation makes any load still in flight discard its image.
        galleryLoad++;
        canvas.GalleryImage = null;
        galleryImage?.Dispose();
        galleryImage = null;
        canvas.PrintStatus = null;
        canvas.Invalidate();
    }

    /// <summary>
    /// Prints the gallery file at galleryIndex. The file is copied into a fresh bitmap so it is
    /// closed before printing, and the image's own size is passed as the target size.
    /// </summary>
    async Task PrintGallery(int copies)
    {
        if (galleryFiles.Count == 0) return;
        string file = galleryFiles[galleryIndex];
        try
        {
            printingNow = true;
            canvas.PrintStatus = "Imprimindo…";
            canvas.Invalidate();
            using Bitmap image = await Task.Run(() => { using var source = Image.FromFile(file); return new Bitmap(source); });
            await printing.SendAsync(image, image.Width, image.Height, copies);
            canvas.PrintStatus = copies == 1 ? "Impressão enviada." : $"{copies} cópias enviadas.";
        }
        catch (Exception ex) { lastIssue = ex.Message; canvas.PrintStatus = "Não foi possível imprimir. Veja o aviso nas configurações."; }
        finally { printingNow = false; if (!IsDisposed) canvas.Invalidate(); }
    }

    void SetScreen(int choice)
    {
        settings.ScreenVertical = choice != 0;
        // Flipped changes only when a vertical mode is chosen, so going back to horizontal keeps
        // the last vertical side.
        if (choice != 0) settings.ScreenFlipped = choice == 2;
        settings.Save();
        ApplyScreen();
    }

    void PrinterDriver()
    {
        TopMost = false;
        try { printing.Configure(this); }
        catch (Exception ex) { lastIssue = ex.Message; }
        finally { TopMost = true; canvas.Focus(); }
    }

    /// <summary>
    /// Forgets the guest's job and share link. Canvas references are cleared before their bitmaps
    /// are disposed.
    /// </summary>
    void ClearGuestResult()
    {
        jobDir = null;
        shareUrl = null;
        canvas.PrintStatus = null;
        canvas.ShowShare = false;
        canvas.Copies = null;
        canvas.Result = null;
        canvas.ShareQr = null;
        result?.Dispose();
        result = null;
        qr?.Dispose();
        qr = null;
        canvas.Message = "";
    }

    Task PrepareCamera(bool quiet = false)
    {
        // Serializa a troca de câmera sem bloquear a interface: cada chamada espera a anterior.
        Task? previous = cameraStart;
        // Failures are caught inside StartCamera after it awaits its predecessor, so one failed
        // start does not fault the next start waiting on it.
        return cameraStart = StartCamera(previous, quiet);
    }

    async Task StartCamera(Task? previous, bool quiet)
    {
        if (previous != null) await previous;
        try
        {
            var devices = CameraDevices.List();
            CameraDevice? selected = devices.FirstOrDefault(d => d.Id == settings.CameraId) ?? devices.FirstOrDefault();
            if (selected == null)
                throw new IOException("Nenhuma câmera encontrada. Conecte uma webcam e selecione-a nas configurações.");
            // The device is restarted only when the chosen device changed or the feed reports an
            // error; otherwise only the message is updated.
            if (startedCamera != selected.Id || camera.Error != null)
            {
                if (!quiet) canvas.Message = "Preparando a câmera…";
                await camera.Start(selected);
                startedCamera = selected.Id;
                // Saving the selected id turns a fallback to the first device into the stored
                // choice.
                settings.CameraId = selected.Id;
                settings.Save();
            }
            if (!quiet) canvas.Message = "Posicione-se e toque para tirar a foto.";
        }
        catch (Exception ex)
        {
            lastIssue = ex.Message;
            if (!quiet) canvas.Message = "Chame o responsável para verificar a câmera.";
        }
    }

    // Abre uma imagem dos arquivos do evento, reduzida para que o lado maior não passe de maxSide.
    async Task<Image?> LoadImage(string path, int maxSide)
    {
        // An empty path means the layout has no background, so null is returned.
        if (path.Length == 0) return null;
        var asset = record.Assets.FirstOrDefault(a => JsonModel.Text(a!, "path") == path)?.AsObject()
                    ?? throw new IOException("A moldura não foi encontrada. Sincronize o evento novamente.");
        string file = await api.Asset(asset);
        // The download may finish after the form began closing; the cancellation stops the caller
        // from building on it.
        if (closing) throw new OperationCanceledException();
        // Limite explícito de 24 megapixels para não abrir imagens enormes.
        using var source = Image.FromFile(file);
        // A 6000x4000 image (exactly 24,000,000 pixels) passes, and 6001x4000 is rejected. The
        // long cast keeps the product from overflowing int.
        if ((long)source.Width * source.Height > 24_000_000L)
            throw new IOException("A moldura é grande demais para abrir com segurança.");
        // Scale never goes above 1, so small images are not enlarged. For example, 4000x3000 with
        // maxSide 700 gives 0.175 and a 700x525 bitmap.
        float scale = Math.Min(1f, maxSide / (float)Math.Max(source.Width, source.Height));
        Bitmap scaled = new(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)),
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(scaled);
        graphics.Clear(Color.Transparent);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, 0, 0, scaled.Width, scaled.Height);
        return scaled;
    }

    async Task LoadArtwork()
    {
        // As prévias entram uma a uma: a primeira aparece sem esperar as outras.
        try
        {
            for (int i = 0; i < JsonModel.Layouts(record.Event).Count && !closing; i++)
            {
                JsonObject layout = JsonModel.Layouts(record.Event)[i]!.AsObject();
                // A placeholder without a background goes in first, so the list index stays equal
                // to the layout index even if the background fails.
                canvas.LayoutImages.Add(Rendering.Compose(layout, null, Array.Empty<Bitmap>(), placeholders: true, 500));
                canvas.Invalidate();
                try
                {
                    using Image? background = await LoadImage(JsonModel.Text(layout, "background"), 700);
                    if (closing) break;
                    Bitmap preview = Rendering.Compose(layout, background, Array.Empty<Bitmap>(), placeholders: true, 500);
                    var previous = canvas.LayoutImages[i];
                    canvas.LayoutImages[i] = preview;
                    previous?.Dispose();
                    canvas.Invalidate();
                }
                catch (Exception ex) { if (!closing) lastIssue = ex.Message; }
            }
        }
        catch (Exception ex) { if (!closing) lastIssue = ex.Message; }
    }

    void Tick()
    {
        if (closing) return;
        // Rotation and mirroring are copied on every tick, so changes from the panel show in the
        // preview without restarting the camera.
        camera.Rotation = settings.Rotation;
        camera.Mirror = settings.MirrorPreview;
        if (startedCamera != null)
        {
            if (camera.TakePreview() is { } preview) canvas.SetFrame(preview);
            else if (camera.Error is { } cameraError)
            {
                lastIssue = cameraError;
                // The last frame is cleared so a frozen picture is not mistaken for a live one.
                if (canvas.Frame != null) canvas.ClearFrame();
                // Na tela da câmera, a câmera que cai vira o texto da tela.
                if (flow.Page == GuestPage.Camera) { canvas.Message = "Chame o responsável para verificar a câmera."; canvas.Invalidate(); }
            }
        }
        // Only the non-touch home page auto-clears its message, at the messageUntil deadline set
        // after a failed capture.
        if (!settings.Touch && flow.Page == GuestPage.Home && canvas.Message.Length > 0 && DateTime.UtcNow >= messageUntil)
        {
            canvas.Message = "";
            canvas.Invalidate();
        }
        // Polling is limited to once a second; the sync retry below runs only within these polls,
        // so it happens only on the result page.
        if (flow.Page == GuestPage.Result && DateTime.UtcNow >= nextPoll)
        {
            nextPoll = DateTime.UtcNow.AddSeconds(1);
            PollResult();
            // O envio é tentado de novo a cada 15 s.
            if (DateTime.UtcNow >= nextSync)
            {
                nextSync = DateTime.UtcNow.AddSeconds(15);
                _ = SyncResult();
            }
        }
    }

    async Task CapturePhotos()
    {
        // warming stops a second shutter press while the camera is being probed.
        if (flow.Page != GuestPage.Camera || warming) return;
        // A prévia já aparece no formato da área de foto do layout.
        canvas.PhotoShape = Rendering.SlotAspect(SelectedLayout, 0);
        // Espera a câmera entregar um quadro (até 15 s) antes de começar.
        warming = true;
        try
        {
            DateTime warmDeadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                // The probe frame is disposed at once; it only proves the camera delivers frames.
                // At 200 ms between attempts, the 15 s deadline allows about 75 attempts.
                try { using Bitmap first = camera.Snapshot(); break; }
                catch (Exception ex)
                {
                    if (closing || flow.Page != GuestPage.Camera || DateTime.UtcNow >= warmDeadline)
                    { lastIssue = ex.Message; canvas.PhotoShape = null; canvas.Message = "A câmera não respondeu. Confira a câmera nas configurações."; canvas.Invalidate(); return; }
                    canvas.Message = "Ligando a câmera…";
                    canvas.Invalidate();
                    await Task.Delay(200);
                }
            }
        }
        finally { warming = false; }
        // If BeginCapture refuses, nothing has been created yet that needs cleaning up.
        if (!flow.BeginCapture()) return;
        canvas.Countdown = null;
        canvas.Message = "Preparando suas fotos…";
        var photos = new List<Bitmap>();
        // As cópias reduzidas da animação são liberadas no fim, junto com as fotos.
        var retained = new List<Bitmap>();
        int count = SelectedLayout["slots"]!.AsArray().Count;
        MirrorShow? show = settings.Animation && count > 0
            ? new MirrorShow(count, record.ToString(), MirrorShow.Now()) : null;
        // Gives the animation the paper aspect. With the default 1200 by 1800 pixels that is about
        // 0.667; Math.Max keeps a zero height from dividing by zero.
        show?.ExpectPaper((float)(JsonModel.Number(SelectedLayout["paper"], "widthPixels", 1200) / Math.Max(1, JsonModel.Number(SelectedLayout["paper"], "heightPixels", 1800))));
        canvas.Animation = show;
        canvas.Invalidate();
        try
        {
            await api.Activate();
            using Image? background = await LoadImage(JsonModel.Text(SelectedLayout, "background"), 6000);
            // Checked before Store.NewJob, so a layout with no slots leaves no empty job
            // directory.
            if (count == 0) throw new IOException("Este layout não tem área de foto. Edite o evento.");
            var job = new CaptureJob { Owner = api.Session.Owner, EventId = record.Id, EventName = record.ToString() };
            string dir = Store.NewJob(job);
            canvas.PhotoCount = count;
            for (int i = 0; i < count; i++)
            {
                canvas.PhotoNumber = i + 1;
                canvas.PhotoShape = Rendering.SlotAspect(SelectedLayout, i);
                // A primeira foto tem um tempo próprio de contagem.
                int seconds = (int)JsonModel.Number(record.Event, i == 0 ? "firstPhotoSeconds" : "otherPhotosSeconds", 3);
                if (show != null)
                {
                    // Com animação, é ela que marca o instante da foto.
                    await Until(show.Plan(i, seconds, MirrorShow.Now()));
                }
                else
                {
                    for (int second = seconds; second > 0; second--)
                    {
                        canvas.Countdown = second;
                        canvas.Invalidate();
                        await Task.Delay(1000);
                    }
                    canvas.Countdown = null;
                    canvas.Message = "Sorria!";
                    canvas.Invalidate();
                }
                // The snapshot is taken after the countdown or at the moment planned by the
                // animation.
                Bitmap original = camera.Snapshot();
                photos.Add(original);
                if (i == 0)
                {
                    // A proporção da câmera é guardada a partir da primeira foto.
                    if (SlotShape.Remember(settings.CameraAspect, original.Width, original.Height) is { } remembered)
                    {
                        settings.CameraAspect = remembered;
                        try { settings.Save(); } catch (Exception ex) { lastIssue = ex.Message; }
                    }
                }
                if (show != null)
                {
                    float slotAspect = Rendering.SlotAspect(SelectedLayout, i);
                    show.Capture(i, MirrorShow.Now(), slotAspect);
                    // On a 1920-wide screen the photo is 1440 and the thumbnail 384 on the longer
                    // side.
                    int screen = Math.Max(canvas.Width, canvas.Height);
                    var (photo, thumb) = await Task.Run(() =>
                        (Rendering.Cover(original, slotAspect, screen * 3 / 4),
                         Rendering.Cover(original, slotAspect, screen / 5)));
                    retained.Add(photo);
                    retained.Add(thumb);
                    show.Photo(i, photo, thumb);
                }
                // For the third photo the name is foto-<session>__0002-<new guid>.jpg. The
                // zero-padded index keeps names in slot order.
                string file = $"foto-{job.SessionId}__{i:0000}-{Guid.NewGuid()}.jpg";
                await Task.Run(() => Store.Atomic(Store.SafeFile(dir, file), Rendering.Jpeg(original)));
                job.Originals.Add(file);
                // The job file is saved after each photo, so the originals taken so far stay
                // listed if a later step fails.
                Store.SaveJob(dir, job);
                if (show == null) await Task.Delay(300);
                // Com animação, espera o fim da revisão antes da próxima foto.
                else if (i < count - 1) await Until(show.ReviewEnd(i));
            }
            var layout = SelectedLayout;
            string composition = $"montagem-{job.SessionId}__{Guid.NewGuid()}.jpg";
            Bitmap composed = await Task.Run(() =>
            {
                var bitmap = Rendering.Compose(layout, background, photos, false, 6000);
                try { Store.Atomic(Store.SafeFile(dir, composition), Rendering.Jpeg(bitmap)); return bitmap; }
                catch { bitmap.Dispose(); throw; }
            });
            try
            {
                job.Composition = composition;
                Store.SaveJob(dir, job);
                if (show != null)
                {
                    int screen = Math.Max(canvas.Width, canvas.Height);
                    Bitmap montage = await Task.Run(() => Scaled(composed, screen * 3 / 4));
                    retained.Add(montage);
                    show.Montage(montage, (float)composed.Width / composed.Height, MirrorShow.Now());
                }
                if (show != null) await Until(show.ReviewEnd(count - 1));
                result?.Dispose();
                // The result is a copy, because composed is disposed in the finally below.
                result = new Bitmap(composed);
                canvas.Result = result;
                jobDir = dir;
                shareUrl = null;
                qr?.Dispose();
                qr = null;
                canvas.ShareQr = null;
                canvas.Message = "Preparando compartilhamento…";
                canvas.History.Insert(0, Scaled(composed, 360));
                canvas.HistoryCount++;
                // At most three thumbnails are kept, newest first, while HistoryCount still counts
                // every montage.
                while (canvas.History.Count > 3) { canvas.History[^1].Dispose(); canvas.History.RemoveAt(canvas.History.Count - 1); }
                flow.FinishCapture();
                // Auto-print runs only on a non-touch booth, without being awaited, and reports
                // through the print status line.
                if (!settings.Touch && settings.AutoPrint && printing.IsConfigured) _ = PrintResult(1, quiet: true);
                canvas.Invalidate();
                _ = SyncResult();
            }
            finally { composed.Dispose(); }
        }
        catch (Exception ex)
        {
            lastIssue = ex.Message;
            // Tells the flow the capture failed; the files already saved stay in the job
            // directory.
            flow.FailCapture();
            canvas.Message = "Não foi possível concluir agora. Chame o responsável pelo evento.";
        }
        finally
        {
            // The animation is removed from the canvas before its retained bitmaps are disposed,
            // so it never draws a disposed image.
            canvas.Animation = null;
            canvas.PhotoShape = null;
            foreach (var print in retained) print.Dispose();
            foreach (var photo in photos) photo.Dispose();
            canvas.Countdown = null;
            if (!IsDisposed) canvas.Invalidate();
        }
    }

    /// <summary>
    /// Rereads capture.json in the open job. It updates the share QR code and the guest message
    /// from the photo's upload state; errors only set lastIssue.
    /// </summary>
    void PollResult()
    {
        if (jobDir == null || flow.Page != GuestPage.Result || closing) return;
        try
        {
            var job = JsonSerializer.Deserialize<CaptureJob>(File.ReadAllBytes(Path.Combine(jobDir, "capture.json")))
                      ?? throw new IOException();
            // A job file that belongs to another owner or event is ignored.
            if (job.Owner != api.Session.Owner || job.EventId != record.Id) return;
            // The photo link comes first; the album link is used only once the job is complete.
            string? url = ShareLinks.Url(job.PhotoPath) ?? (job.Complete ? ShareLinks.Url(job.AlbumPath) : null);
            if (url != null && url != shareUrl)
            {
                // The QR code is rebuilt only when the link changes. ECC level M and 8 pixels per
                // module are passed to QRCoder.
                using var generator = new QRCodeGenerator();
                using QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
                using PngByteQRCode code = new(data);
                using MemoryStream stream = new(code.GetGraphic(8));
                using var generated = new Bitmap(stream);
                qr?.Dispose();
                // A GDI+ bitmap read from a stream needs that stream to stay open, so it is copied
                // into an independent bitmap before the stream is disposed.
                qr = new Bitmap(generated);
                canvas.ShareQr = qr;
                shareUrl = url;
            }
            canvas.Message = job.Complete ? "Pronta para imprimir e compartilhar." :
                job.Blocked ? "Foto salva. Peça ajuda à equipe para compartilhar." :
                "Foto salva. O compartilhamento será liberado após o envio.";
            canvas.Invalidate();
        }
        catch (Exception ex) { lastIssue = ex.Message; }
    }

    /// <summary>O resultado aberto empurra a caixa de saída para a nuvem e, em seguida, busca o
    /// compartilhamento.</summary>
    async Task SyncResult()
    {
        if (syncingResult || jobDir == null || closing) return;
        syncingResult = true;
        // The directory is captured so that a result left or replaced during the sync gets no poll
        // or message meant for the old job.
        string dir = jobDir;
        try
        {
            await queue.Sync(api);
            if (!closing && jobDir == dir) PollResult();
        }
        catch (Exception ex)
        {
            lastIssue = ex.Message;
            if (!closing && jobDir == dir)
            {
                canvas.Message = "Foto salva. O envio será tentado novamente.";
                canvas.Invalidate();
            }
        }
        finally { syncingResult = false; }
    }

    /// <summary>
    /// Prints the current result with the layout's paper size in pixels; a missing size is passed
    /// as 0.
    /// </summary>
    async Task PrintResult(int copies, bool quiet = false)
    {
        if (result == null) return;
        try
        {
            printingNow = true;
            // Em modo silencioso o aviso fica na linha de impressão; senão aparece como espera.
            if (quiet) canvas.PrintStatus = "Imprimindo…";
            else canvas.WaitMessage = "Imprimindo…";
            canvas.Invalidate();
            // The short await returns control to the message loop, so the status can be painted
            // before SendAsync starts.
            await Task.Delay(120);
            using Bitmap image = new(result);
            await printing.SendAsync(image, (int)JsonModel.Number(SelectedLayout["paper"], "widthPixels", 0), (int)JsonModel.Number(SelectedLayout["paper"], "heightPixels", 0), copies);
            if (quiet) canvas.PrintStatus = "Sua impressão foi enviada.";
            else canvas.Message = "Sua impressão foi enviada.";
        }
        catch (Exception ex)
        {
            lastIssue = ex.Message;
            if (quiet) canvas.PrintStatus = "Foto salva. Chame o responsável pela impressão.";
            else canvas.Message = "Sua foto está salva. Chame o responsável pela impressão.";
        }
        finally
        {
            printingNow = false;
            canvas.WaitMessage = null;
            if (!IsDisposed) canvas.Invalidate();
        }
    }

    /// <summary>Carrega miniaturas de até 3 montagens já salvas do evento e o total delas.</summary>
    async Task LoadHistory()
    {
        try
        {
            string owner = api.Session.Owner, eventId = record.Id;
            // Only the first three files returned by Store.Montages become thumbnails. Files that
            // cannot be read are skipped, but they still count in the total.
            var (total, thumbs) = await Task.Run(() =>
            {
                var files = Store.Montages(owner, eventId);
                var picked = new List<Bitmap>();
                foreach (string file in files.Take(3))
                    try { using var source = Image.FromFile(file); picked.Add(Scaled(source, 360)); }
                    catch { }
                return (files.Count, picked);
            });
            // If the form started closing during the load, the thumbnails are disposed instead of
            // handed to the canvas.
            if (closing) { foreach (Bitmap thumb in thumbs) thumb.Dispose(); return; }
            canvas.History.AddRange(thumbs);
            // A capture that finished during the load has already raised HistoryCount, so the
            // larger of the two values is kept.
            canvas.HistoryCount = Math.Max(canvas.HistoryCount, total);
            canvas.Invalidate();
        }
        catch (Exception ex) { lastIssue = ex.Message; }
    }

    /// <summary>Dorme até um instante monotônico (`MirrorShow.Now`) ou volta na hora se já passou.</summary>
    static Task Until(double moment)
    {
        double seconds = moment - MirrorShow.Now();
        // A moment 2.5 s ahead waits 2.5 s. A past, NaN or infinite moment, or one within 1 ms,
        // completes at once.
        return !double.IsFinite(seconds) || !(seconds > 0.001) ? Task.CompletedTask : Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    static Bitmap Scaled(Image input, int maxSide)
    {
        // Images are never enlarged, and a maxSide below 16 is treated as 16. For example,
        // 6000x4000 at 360 gives a 360x240 bitmap.
        float scale = Math.Min(1f, Math.Max(16, maxSide) / (float)Math.Max(input.Width, input.Height));
        Bitmap scaled = new(Math.Max(1, (int)(input.Width * scale)), Math.Max(1, (int)(input.Height * scale)),
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(scaled);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.DrawImage(input, 0, 0, scaled.Width, scaled.Height);
        return scaled;
    }
}
