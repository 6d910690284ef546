/*
 * Declares the COM interface of an opened test. The execution worker starts the test with Run,
 * polls IsRunning, may call Stop, and then reads LastRunResults. Every call goes through IDispatch
 * by the DispId on its member, so those numbers must match the automation server's.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace QuickTest
{
    [Guid("3840EA25-E221-44B0-B34F-5E92AD47354C")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    public interface Test
    {
        [DispId(11)]
        LastRunResults LastRunResults
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(11)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The worker passes WaitOnReturn as false and then polls IsRunning itself until the run
        /// ends. If arguments are omitted, the options default to null and WaitOnReturn to true.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(15)]
        void Run([Optional, DefaultParameterValue(null), In, MarshalAs(UnmanagedType.Interface)] RunResultsOptions ResultsOptions, [Optional, DefaultParameterValue(true), In] bool WaitOnReturn, [Optional, In, MarshalAs(UnmanagedType.IDispatch)] object Parameters);

        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(17)]
        void Stop();            

        [DispId(18)]
        bool IsRunning
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(18)]
            get;
        }

        [DispId(26)]
        ParameterDefinitions ParameterDefinitions
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(26)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
