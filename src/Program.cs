using System.Drawing;

namespace LedMirror;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // A second instance would fight over the same devices, so it is refused outright.
        using var instance = new Mutex(true, @"BrinoTia-Capture", out var first);
        // The mutex name is system-wide, so first is false whenever another process already owns
        // it; the message box is shown and Main returns before any form exists.
        if (!first) { MessageBox.Show("O RalnoRio Espelho já está aberto."); return; }
        // Exceptions thrown on the UI thread go to Theme.Error rather than ending the process.
        Application.ThreadException += (_, e) => Theme.Error(e.Exception);
        // Run blocks until MainForm closes, and the using declaration keeps the mutex held that
        // whole time.
        Application.Run(new MainForm());
    }
}

public sealed record PanelRow(
    PanelKind Kind,
    string Label,
    string Value,
    Action<int> Change,
    bool Accent = false);

public sealed record OperatorPanel(
    string Title,
    string Note,
    IReadOnlyList<PanelRow> Rows,
    string Close = "Voltar",
    Action? Back = null);

/// <summary>
/// Index stays -1 when the hit is not tied to a position.
/// </summary>
public sealed record GuestHit(GuestAction Action, RectangleF Bounds, string Label, int Index = -1);

public enum PanelKind { Button, Choice, Toggle }

public enum GuestAction
{
    Start, SelectLayout, Shutter, Back, Done, Settings, Gallery, GalleryPrevious, GalleryNext, Print,
    SetCopies, FewerCopies, MoreCopies, ConfirmPrint, Share, PanelUp, PanelPrevious, PanelNext, PanelClose, PanelConfirm
}
