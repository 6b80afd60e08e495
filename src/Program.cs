using System.Drawing;

namespace LedMirror;

/// <summary>
/// One settings row; Change receives an int whose meaning is set by the caller, not by this record.
/// </summary>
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
/// Index defaults to -1 when the touch area is not tied to a numbered item.
/// </summary>
public sealed record GuestHit(GuestAction Action, RectangleF Bounds, string Label, int Index = -1);
