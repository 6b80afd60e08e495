/*
 * Round-trips BoothSettings through booth-settings.json under Store.Root, then writes a partial
 * file directly to check that missing fields and shortcut keys fall back to defaults.
 */
namespace LedMirror.Tests;

public class BoothSettingsTests
{
    static string File => Path.Combine(Store.Root, "booth-settings.json");

    [Fact]
    public void SettingsSavedUnderStoreRootLoadBack()
    {
        var settings = new BoothSettings { CameraId = "cam-2", Rotation = 90, ScreenVertical = true, PrinterName = "SELPHY", MirrorPreview = false, CameraAspect = 1.5 };
        settings.ShortcutKeys[Shortcut.Print] = 'Q';
        settings.Save();
        // Both tests write the same real file under Store.Root, so each overwrites what the other
        // left.
        Assert.True(System.IO.File.Exists(File));
        var loaded = BoothSettings.Load();
        Assert.Equal(("cam-2", 90, true, "SELPHY", false, 1.5, (int)'Q'), (loaded.CameraId, loaded.Rotation, loaded.ScreenVertical, loaded.PrinterName, loaded.MirrorPreview, loaded.CameraAspect, loaded.Key(Shortcut.Print)));
    }

    [Fact]
    public void WhatTheFileLacksTakesTheDefaults()
    {
        // Only Print is stored, as 81; Shot, Back and Gallery are absent and must come back as
        // their defaults.
        Store.Atomic(File, System.Text.Encoding.UTF8.GetBytes("""{"Rotation":180,"ShortcutKeys":{"Print":81}}"""));
        var loaded = BoothSettings.Load();
        // ScreenVertical is nullable, so an absent value stays null rather than false.
        Assert.Equal((180, true, 16d / 9d, true, (bool?)null), (loaded.Rotation, loaded.MirrorPreview, loaded.CameraAspect, loaded.Animation, loaded.ScreenVertical));
        Assert.Equal((0x20, 0x20, 81, 0x47), (loaded.Key(Shortcut.Shot), loaded.Key(Shortcut.Back), loaded.Key(Shortcut.Print), loaded.Key(Shortcut.Gallery)));
    }
}
