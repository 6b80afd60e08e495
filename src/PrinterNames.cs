namespace LedMirror;

/// <summary>
/// Reconhece impressoras virtuais (PDF, XPS, fax) pelo nome.
/// </summary>
public static class PrinterNames {
    /// <summary>Detecta impressoras virtuais pelo nome.</summary>
    public static bool IsVirtual(string name) =>
        Virtual.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is a case-insensitive substring match, so any name that contains "fax" counts as
    /// virtual.
    /// </summary>
    static readonly string[] Virtual = [
        "Microsoft Print to PDF",
        "Microsoft XPS Document Writer",
        "OneNote",
        "Fax",
        "Adobe PDF",
        "PDF24",
        "CutePDF",
        "Foxit PDF",
        "doPDF",
        "Bullzip PDF",
    ];
}
