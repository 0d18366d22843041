using System;
using System.Runtime.InteropServices;

namespace UPNPLib
{

    /// <summary>
    /// COM interop declaration (IUPnPServices): the indexer throws when the service is absent.
    /// </summary>
    [ComImport, Guid("3F8C8E9E-9A7A-4DC8-BC41-FF31FA374956"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UPnPServices
    {
        [DispId(0)]
        UPnPService this[[In, MarshalAs(UnmanagedType.BStr)] string bstrServiceId] { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// COM interop declaration (IUPnPService); UPnPControlPoint only passes it on.
    /// </summary>
    [ComImport, Guid("A295019C-DC65-47DD-90DC-7FE918A1AB44"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UPnPService
    {
    }
}
