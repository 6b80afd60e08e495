/*
 * Lists devices of one category through COM. An enumerator object creates a moniker enumerator,
 * and each moniker yields a friendly name from its property bag and its display name as Id. Every
 * COM object obtained is released in finally blocks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LedMirror;

public static class CameraDevices
{
    public static List<CameraDevice> List()
    {
        var devices = new List<CameraDevice>();
        object? enumerator = null;
        IEnumMoniker? monikers = null;
        try
        {
            enumerator = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86"))!);
            var category = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
            // Any nonzero HRESULT, or no enumerator, ends with an empty list.
            if (((ICreateDevEnum)enumerator!).CreateClassEnumerator(ref category, out monikers, 0) != 0 || monikers == null)
                return devices;
            var buffer = new IMoniker[1];
            var index = 0;
            // Next returns 0 only while it has fetched a moniker into buffer[0].
            while (monikers.Next(1, buffer, IntPtr.Zero) == 0)
            {
                object? bag = null;
                var moniker = buffer[0];
                try
                {
                    var bagId = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
                    moniker.BindToStorage(null!, null!, ref bagId, out bag);
                    // Seeded with a numbered default, since Read's HRESULT isn't checked.
                    object name = "Câmera " + (index + 1);
                    ((IPropertyBag)bag).Read("FriendlyName", ref name, IntPtr.Zero);
                    moniker.GetDisplayName(null!, null!, out var id);
                    devices.Add(new CameraDevice(index, name.ToString()!, id));
                }
                // A device that can't be read is left out; the rest of the list is still built.
                catch { }
                finally
                {
                    if (bag != null) Marshal.ReleaseComObject(bag);
                    Marshal.ReleaseComObject(moniker);
                    // index counts every moniker, including ones skipped by the catch, so Index
                    // stays the enumeration position that CameraFeed passes to VideoCapture.
                    index++;
                }
            }
        }
        finally
        {
            if (monikers != null) Marshal.ReleaseComObject(monikers);
            if (enumerator != null) Marshal.ReleaseComObject(enumerator);
        }
        return devices;
    }

    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateClassEnumerator([In] ref Guid category, out IEnumMoniker enumerator, int flags);
    }

    /// <summary>
    /// Members follow the interface's slot order because COM calls them by position.
    /// </summary>
    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object value, nint errorLog);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string name, ref object value);
    }
}
