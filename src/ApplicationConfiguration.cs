namespace LedMirror;

/// <summary>
/// What the .NET 6 WinForms source generator writes, by hand for net48.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
