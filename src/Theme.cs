/*
 * Builds the operator windows' controls in one dark palette. Apply sets a form's background, text
 * colour, font and centred start position, and the factory methods return labels, flat buttons,
 * text boxes and a scrolling top-down panel coloured from Ink, Surface and Neon. Error shows an
 * exception's message in a modal box.
 */
namespace LedMirror;

/// <summary>
/// The dark neon-on-ink look of the operator windows, in the colours of the guest screen.
/// </summary>
public static class Theme
{
    public static readonly Color Ink = Color.FromArgb(13, 23, 19);
    public static readonly Color Surface = Color.FromArgb(24, 40, 33);
    public static readonly Color Neon = Color.FromArgb(181, 255, 36);

    public static void Apply(Form form)
    {
        form.BackColor = Ink;
        form.ForeColor = Color.White;
        form.Font = new Font("Segoe UI", 11F);
        form.StartPosition = FormStartPosition.CenterScreen;
    }

    public static Label Label(string text) => new() { Text = text, AutoSize = true, ForeColor = Color.White, Margin = new Padding(6, 12, 6, 4) };

    /// <summary>
    /// The accent button is filled with neon; a null handler leaves the click to the caller.
    /// </summary>
    public static Button Button(string text, EventHandler? onClick, bool accent = false)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Padding = new Padding(10, 6, 10, 6), Margin = new Padding(6),
            BackColor = accent ? Neon : Surface, ForeColor = accent ? Ink : Color.White, Font = new Font("Segoe UI", 11F, accent ? FontStyle.Bold : FontStyle.Regular)
        };
        // Both kinds of button get the neon border, so plain Surface buttons are still outlined
        // against the Ink background.
        button.FlatAppearance.BorderColor = Neon;
        if (onClick != null) button.Click += onClick;
        return button;
    }

    /// <summary>
    /// With WrapContents off and AutoScroll on, controls stay in one column and the panel scrolls
    /// when they overflow its height.
    /// </summary>
    public static FlowLayoutPanel Flow() => new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24, 12, 24, 12) };

    public static TextBox Input(string text) => new() { Text = text, Width = 300, BackColor = Surface, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(6, 2, 6, 6) };

    /// <summary>
    /// Only the exception's message is shown; the exception is not rethrown here.
    /// </summary>
    public static void Error(Exception error) => MessageBox.Show(error.Message, "RalnoRio Espelho", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
