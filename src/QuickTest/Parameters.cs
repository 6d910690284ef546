using System;
using System.Runtime.InteropServices;

namespace QuickTest
{
    /// <summary>
    /// A test's run parameters, taken from GetParameters and passed unchanged to Run.
    /// </summary>
    [Guid("E4A1C3F8-7D25-4B6E-A09C-3F58B2D1E764")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    public interface Parameters
    {
    }
}
