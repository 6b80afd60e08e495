using System.Runtime.InteropServices;

namespace LedMirror;

/// <summary>
/// Turns a screen through the Windows display settings, and tells the guest canvas how far to turn
/// its drawing where the screen can't be turned.
/// </summary>
public static class DisplayRotation
{
    const int CurrentSettings = -1, DisplayOrientation = 0x80, PelsWidth = 0x80000, PelsHeight = 0x100000;
    // DMDO_DEFAULT, DMDO_90 and DMDO_270.
    const int Default = 0, Turned90 = 1, Turned270 = 3;
    static readonly Dictionary<string, int> found = new();

    /// <summary>
    /// Returns whether the screen was changed; null vertical leaves it as it is.
    /// </summary>
    public static bool Apply(string device, bool? vertical, bool flipped)
    {
        if (vertical is not bool tall) return false;
        return Set(device, tall ? flipped ? Turned270 : Turned90 : Default);
    }

    /// <summary>
    /// Puts back the orientation the screen had before the first Apply.
    /// </summary>
    public static void Restore(string device)
    {
        if (found.TryGetValue(device, out int orientation)) Set(device, orientation);
    }

    /// <summary>
    /// Degrees the drawing turns when the screen's shape differs from the wanted one: a wide screen
    /// shown vertical turns 90 (270 on the other side), and a tall one shown horizontal turns back.
    /// </summary>
    public static int CanvasTurn(bool? vertical, bool flipped, int width, int height)
    {
        if (vertical is not bool tall || tall == height > width) return 0;
        return tall == flipped ? 270 : 90;
    }

    static bool Set(string device, int orientation)
    {
        var mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        if (!EnumDisplaySettings(device, CurrentSettings, ref mode)) throw new IOException("O Windows não informou a configuração da tela.");
        if (!found.ContainsKey(device)) found[device] = mode.dmDisplayOrientation;
        if (mode.dmDisplayOrientation == orientation) return false;
        // A quarter turn swaps the screen's width and height.
        if (mode.dmDisplayOrientation % 2 != orientation % 2) (mode.dmPelsWidth, mode.dmPelsHeight) = (mode.dmPelsHeight, mode.dmPelsWidth);
        mode.dmDisplayOrientation = orientation;
        mode.dmFields = DisplayOrientation | PelsWidth | PelsHeight;
        int result = ChangeDisplaySettingsEx(device, ref mode, IntPtr.Zero, 0, IntPtr.Zero);
        if (result != 0) throw new IOException($"O Windows recusou girar a tela (código {result}).");
        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string device, ref DevMode devMode, IntPtr window, int flags, IntPtr parameter);

    /// <summary>
    /// DEVMODEW with the display fields of its union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
