using System;
using System.Runtime.InteropServices;

namespace UPNPLib
{

    /// <summary>
    /// COM interop declaration (IUPnPDevice); members are reached through IDispatch by name.
    /// </summary>
    [ComImport, Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UPnPDevice
    {
        string UniqueDeviceName { [return: MarshalAs(UnmanagedType.BStr)] get; }

        UPnPServices Services { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
