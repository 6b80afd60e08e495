namespace LedMirror;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // A second instance would fight over the same devices, so it is refused outright.
        using var instance = new Mutex(true, @"BrinoTia-Capture", out var first);
        if (!first) { MessageBox.Show("O RalnoRio Espelho já está aberto."); return; }
        // This covers exceptions on the UI thread only.
        Application.ThreadException += (_, e) => Theme.Error(e.Exception);
        Application.Run(new MainForm());
    }
}
