/*
 * Declares the automation interface of the test tool's application object. The execution worker
 * uses it in a fixed order: Launch, hide the window through Visible, Open the unpacked test
 * folder, drive the run through Test, and Quit when done or on failure.
 */
using System;
using System.Runtime.InteropServices; 
using System.Runtime.CompilerServices;
namespace QuickTest 
{ 
    [Guid("200BA881-FA8A-4499-91E1-96226B2E7883")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    public interface _Application
    {  
        /// <summary>
        /// TestPath is passed as a BStr. The worker opens the unpacked folder with read-only mode
        /// and saving of the current test both false.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        void Open([In, MarshalAs(UnmanagedType.BStr)] string TestPath, [In] bool OpenInReadOnlyMode = false, [In] bool SaveCurrent = false);

        [DispId(3)]
        Test Test
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(4)]
        void Launch();

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(6)]
        void Quit();

        /// <summary>
        /// The getter and setter share DispId 10. The worker sets this to false right after Launch.
        /// </summary>
        [DispId(10)]
        bool Visible
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(10)]
            set;
        }
    };

    
}
