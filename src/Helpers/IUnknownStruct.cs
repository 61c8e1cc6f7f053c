using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Helpers
{
    /// <summary>
    /// The start of a COM object: the pointer to its vtable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IUnknownStruct
    {
        public IntPtr pvtbl;
    }

    /// <summary>
    /// The IUnknown part of a COM vtable, as function pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IUnknownVtbl
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int QueryInterfaceDelegate(IntPtr This, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppvObject);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint AddRefDelegate(IntPtr This);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate uint ReleaseDelegate(IntPtr This);

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public QueryInterfaceDelegate QueryInterface;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public AddRefDelegate AddRef;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public ReleaseDelegate Release;
    }
}
