using System;
using System.Runtime.InteropServices;

namespace UPNPLib
{

    /// <summary>
    /// COM interop declaration of the UPnPDeviceFinder coclass interface; same IID as
    /// IUPnPDeviceFinder, so the object made from its CLSID casts to it.
    /// </summary>
    [ComImport, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    public interface UPnPDeviceFinder : IUPnPDeviceFinder
    {
    }
}
