namespace LedMirror;

using System.Drawing.Printing;

/// Physical printer on the Windows machine. The default printer is ignored when it is a
/// virtual PDF/XPS printer so a surprise "Save as PDF" never opens.
public sealed class Printing
{
    private PrinterSettings? selected; // user's explicit choice; default resolved lazily below

    /// <summary>
    /// The default printer is looked up again on every access, so a change to the Windows default
    /// is picked up until the user makes an explicit choice.
    /// </summary>
    private PrinterSettings? Current => selected ?? DefaultPrinter();
    public bool IsSelected => selected != null;
    public bool IsConfigured => Current != null;
    public string PrinterName => Current?.PrinterName ?? "";

    private static PrinterSettings? DefaultPrinter()
    {
        try
        {
            var s = new PrinterSettings();
            // Returns null when no valid physical default exists, which makes IsConfigured false.
            return s.IsValid && !PrinterNames.IsVirtual(s.PrinterName) ? s : null;
        }
        catch { return null; }
    }

    public static List<string> Installed()
    {
        var names = new List<string>();
        try { foreach (string name in PrinterSettings.InstalledPrinters) names.Add(name); }
        catch { }
        return names;
    }

    public void Select(string name)
    {
        var s = new PrinterSettings { PrinterName = name };
        // An invalid name throws and leaves the previous selection in place.
        if (!s.IsValid) throw new IOException("A impressora não está disponível no Windows.");
        selected = s;
    }

    public void Configure(IWin32Window owner)
    {
        using var dialog = new PrintDialog { UseEXDialog = true, AllowSomePages = false, PrinterSettings = Current ?? new() };
        // Cancelling keeps the current choice unchanged.
        if (dialog.ShowDialog(owner) == DialogResult.OK) selected = dialog.PrinterSettings;
    }

    /// The paper is matched to the layout's size at 300 dpi; the photo is scaled to fit the
    /// printable area and centred on it.
    public Task SendAsync(Bitmap photo, int widthPixels, int heightPixels, int copies)
    {
        var printer = Current ?? throw new IOException("Nenhuma impressora no Windows. Instale uma ou escolha nas configurações.");
        if (copies is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(copies));
        // The job works on its own copies of the settings and the photo.
        var settings = (PrinterSettings)printer.Clone();
        // The caller may dispose or change its bitmap while the background job is still printing.
        var image = new Bitmap(photo);
        return Task.Run(() =>
        {
            try
            {
                if (!settings.IsValid) throw new IOException("A impressora não está disponível no Windows.");
                using var document = new PrintDocument
                {
                    PrinterSettings = settings,
                    DocumentName = "RalnoRio Espelho",
                    PrintController = new StandardPrintController()
                };
                document.PrinterSettings.Copies = (short)copies;
                document.DefaultPageSettings.Margins = new(0, 0, 0, 0);
                // Layout pixels at 300 dpi converted to hundredths of an inch, for example 1200 by
                // 1800 becomes 400 by 600, a 4 by 6 inch sheet.
                var width = (int)Math.Round(widthPixels * 100.0 / 300);
                var height = (int)Math.Round(heightPixels * 100.0 / 300);
                // Driver sizes are matched within 5 hundredths in either orientation.
                var paper = settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p =>
                    Math.Abs(p.Width - width) < 5 && Math.Abs(p.Height - height) < 5 ||
                    Math.Abs(p.Height - width) < 5 && Math.Abs(p.Width - height) < 5);
                if (paper != null) document.DefaultPageSettings.PaperSize = paper;
                else // custom driver paper: accept close sizes, refuse wrong-ratio prints
                {
                    paper = document.DefaultPageSettings.PaperSize;
                    // With no listed match, the driver's current paper is accepted within a
                    // quarter inch, in either orientation, or the job is refused.
                    if (!(Math.Abs(paper.Width - width) <= 25 && Math.Abs(paper.Height - height) <= 25 ||
                          Math.Abs(paper.Height - width) <= 25 && Math.Abs(paper.Width - height) <= 25))
                        throw new IOException("Configure no driver um papel compatível com o tamanho do layout.");
                }
                // Landscape is turned on exactly when the photo and paper orientations differ.
                document.DefaultPageSettings.Landscape = !(width > height == paper.Width > paper.Height);
                document.PrintPage += (_, e) =>
                {
                    if (e.Graphics == null) return;
                    var area = e.PageSettings.PrintableArea; // 1/100" device units
                    // Mono leaves the printable area empty; the paper's own size stands in for it.
                    if (area.Width <= 0 || area.Height <= 0) { var size = e.PageSettings.PaperSize; area = new RectangleF(0, 0, Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height)); }
                    var w = area.Width; var h = area.Height;
                    if (e.PageSettings.Landscape) (w, h) = (h, w); // both are taken in portrait
                    // Uniform scale keeps the aspect ratio; the image is letterboxed inside the
                    // printable area.
                    var scale = Math.Min(w / image.Width, h / image.Height);
                    e.Graphics.DrawImage(image, (w - image.Width * scale) / 2, (h - image.Height * scale) / 2, image.Width * scale, image.Height * scale);
                    e.HasMorePages = false;
                };
                document.Print();
            }
            finally { image.Dispose(); }
        }).WaitAsync(TimeSpan.FromSeconds(60)).ContinueWith(t =>
        {
            if (t.Exception?.InnerException is TimeoutException)
                throw new IOException("A impressora não respondeu. Confira se ela está ligada e conectada.");
            // Non-timeout failures surface with their original exception.
            t.GetAwaiter().GetResult(); // rethrow real print-spooler errors
        });
    }
}
