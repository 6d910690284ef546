using System;
using System.Runtime.InteropServices;

namespace QuickTest
{
    /// <summary>
    /// Creatable Application object of the tool: `new Application()` makes the coclass.
    /// </summary>
    [Guid("8D0E4F6B-21C7-4A9E-B3F5-6C2A97D18E40")]
    [ComImport()]
    [CoClass(typeof(ApplicationClass))]
    [TypeIdentifier()]
    public interface Application : _Application
    {
    }
}
