/*
 * Declares the tool's COM options object for a run as a dispatch interface. ResultsLocation, its
 * only member, is passed as a BSTR under dispatch id 1, and CoClass makes `new
 * RunResultsOptions()` create a RunResultsOptionsClass.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace QuickTest
{
    /// <summary>
    /// Options handed to Test.Run. ResultsLocation is the folder the run writes its results to.
    /// </summary>
    [Guid("5B7D6A2E-3C41-4F0B-9E27-8A1D4C6F2B93")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(RunResultsOptionsClass))]
    [TypeIdentifier()]
    public interface RunResultsOptions
    {
        [DispId(1)]
        string ResultsLocation
        {
            // No managed body: the runtime forwards each accessor call to the COM object.
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(1)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
