/*
 * Declares the late-bound COM collection of a test's parameter definitions. The execution worker
 * calls GetParameters and passes the result unchanged to Test.Run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Reflection;

namespace QuickTest
{
    [Guid("429D0D71-8353-4162-9C61-C30B8588459C")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Item")]
    [TypeIdentifier()]
    public interface ParameterDefinitions : IEnumerable
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Parameters GetParameters();
    }
}
