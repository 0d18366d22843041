/*
 * Declares a COM-imported interface with one method that takes a type URI string and flags and
 * returns a UPnPDevices collection.
 */
using System;
using System.Runtime.InteropServices;

namespace UPNPLib
{

    [ComImport, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    public interface IUPnPDeviceFinder
    {
        [DispId(1610744809)]
        [return: MarshalAs(UnmanagedType.Interface)]
        UPnPDevices FindByType([In, MarshalAs(UnmanagedType.BStr)] string bstrTypeURI, [In] uint dwFlags);
    }
}
