using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace UPNPLib
{

    /// <summary>
    /// COM interop declaration (IUPnPDevices); members are reached through IDispatch, enumeration
    /// through DISPID_NEWENUM.
    /// </summary>
    [ComImport, Guid("FDBC0C73-BDA3-4C66-AC4F-F2D96FDAD68C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UPnPDevices : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }
}
