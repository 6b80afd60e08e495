/*
 * Shortcuts.Conflict returns the message to show when a key can't be recorded for an action, or
 * null when it can.
 */
namespace LedMirror.Tests;

public class ShortcutsTests
{
    [Fact]
    public void RecordingAKeyAnotherActionHoldsIsRefusedButShotAndBackMayShare()
    {
        var settings = new BoothSettings();
        // Default settings give G to the gallery, so Print may not take it.
        Assert.Equal("Essa tecla já é o atalho de \"Abrir galeria\".", Shortcuts.Conflict(settings.Key, Shortcut.Print, 'G'));
        settings.ShortcutKeys[Shortcut.Shot] = 'A';
        // Shot and Back may share a key.
        Assert.Null(Shortcuts.Conflict(settings.Key, Shortcut.Back, 'A'));
    }

    /// <summary>
    /// Esc and the arrow codes 0x25 to 0x28 are refused for any action; 0x20 is refused for Gallery
    /// as Shot's default key; 0x29, just past the arrows, is accepted.
    /// </summary>
    [Theory]
    [InlineData(Shortcut.Shot, 0x1B, "Esc fica reservado para as configurações.")]
    [InlineData(Shortcut.Gallery, 0x25, "As setas ficam para passar fotos e escolher cópias.")]
    [InlineData(Shortcut.Back, 0x28, "As setas ficam para passar fotos e escolher cópias.")]
    [InlineData(Shortcut.Gallery, 0x20, "Essa tecla já é o atalho de \"Tirar foto\".")]
    [InlineData(Shortcut.Print, 0x50, null)]
    [InlineData(Shortcut.Print, 0x29, null)]
    public void ConflictRules(Shortcut target, int key, string? message) =>
        Assert.Equal(message, Shortcuts.Conflict(new BoothSettings().Key, target, key));
}
