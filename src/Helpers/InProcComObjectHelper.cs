/*
 * Replaces the QueryInterface slot in the IUnknown vtable of the COM interface exposed for a
 * managed object. The replacement refuses IManagedObject, IProvideClassInfo, IMarshal and
 * IRpcOptions, answers IUnknown with the same pointer, and forwards every other IID to the saved
 * original. HandleQueryInterface patches each distinct vtable address once and records it in
 * vtbls. Whenever the original QueryInterface must run, the saved table is written back under
 * syncObject, and a finally block restores the replacement afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Helpers
{
    internal static class InProcComObjectHelper
    {        
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_CANCELLED = unchecked((int)0x800704C7);
        public const int S_OK = 0;

        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        public static readonly Guid IID_IManagedObject = new Guid("C3FCC19E-A970-11d2-8B5A-00A0C9B7C9C4");
        public static readonly Guid IID_IProvideClassInfo = new Guid("B196B283-BAB4-101A-B69C-00AA00341D07");
        public static readonly Guid IID_IMarshal = new Guid("00000003-0000-0000-C000-000000000046");
        public static readonly Guid IID_IRpcOptions = new Guid("00000144-0000-0000-C000-000000000046");


        /// <summary>
        /// This single lock guards both the vtbls map and every temporary swap back to the original
        /// vtable.
        /// </summary>
        static readonly object syncObject = new object();

        private class Vtbl
        {            
            public IntPtr pvtbl;
            public IUnknownVtbl saveVtbl;
            public IUnknownVtbl newVtbl;

            /// <summary>
            /// The original table is copied out and a replacement is built that keeps AddRef and
            /// Release. The replacement is written over the original memory in place, so every
            /// object sharing this vtable address sees the new QueryInterface.
            /// </summary>
            public Vtbl(IntPtr pvtbl)
            {
                this.pvtbl = pvtbl;
                saveVtbl = (IUnknownVtbl)Marshal.PtrToStructure(pvtbl, typeof(IUnknownVtbl));
                newVtbl = new IUnknownVtbl();
                newVtbl.AddRef = saveVtbl.AddRef;
                newVtbl.Release = saveVtbl.Release;
                newVtbl.QueryInterface = CustomQueryInterface;
                Marshal.StructureToPtr(newVtbl, pvtbl, false);
            }
            
            /// <summary>
            /// Checks run in a fixed order: pointers that resolve to a real COM object first, then
            /// the refused IIDs, then IUnknown, and finally the original QueryInterface for
            /// everything else.
            /// </summary>
            int CustomQueryInterface(IntPtr This, Guid riid, out IntPtr ppvObject)
            {
                int hr;
                if (IsComObject(This, riid, out ppvObject, out hr)) return hr;
                if (riid == IID_IManagedObject || riid == IID_IProvideClassInfo || riid == IID_IMarshal || riid == IID_IRpcOptions)
                {
                    ppvObject = IntPtr.Zero;
                    return E_NOINTERFACE;
                }
                else if (riid == IID_IUnknown)
                {
                    ppvObject = This;
                    return S_OK;
                }
                return DefaultQueryInterface(This, riid, out ppvObject);                
            }

            /// <summary>
            /// Returns true and the original QueryInterface result when the object behind This is a
            /// COM object by Marshal.IsComObject. Otherwise it returns false with E_NOINTERFACE and
            /// a null pointer, which CustomQueryInterface ignores.
            /// </summary>
            public bool IsComObject(IntPtr This, Guid riid, out IntPtr ppvObject, out int hr)
            {
                lock (syncObject)
                {
                    try
                    {
                        // The original table is put back before resolving the object, so the
                        // runtime's own QueryInterface calls on This don't re-enter
                        // CustomQueryInterface.
                        Marshal.StructureToPtr(saveVtbl, pvtbl, false);
                        object obj = Marshal.GetObjectForIUnknown(This);
                        if (Marshal.IsComObject(obj))
                        {
                            hr = saveVtbl.QueryInterface(This, riid, out ppvObject);
                            return true;
                        }
                    }
                    finally
                    {
                        // The replacement is reinstated even if resolving the object throws, so
                        // the patch is never lost.
                        Marshal.StructureToPtr(newVtbl, pvtbl, false);
                    }
                }

                hr = E_NOINTERFACE;
                ppvObject = IntPtr.Zero;
                return false;
            }

            private int DefaultQueryInterface(IntPtr This, Guid riid, out IntPtr ppvObject)
            {
                int hr;
                lock (syncObject)
                {
                    try
                    {
                        Marshal.StructureToPtr(saveVtbl, pvtbl, false);
                        hr = saveVtbl.QueryInterface(This, riid, out ppvObject);
                    }
                    finally
                    {
                        Marshal.StructureToPtr(newVtbl, pvtbl, false);
                    }
                }
                return hr;
            }
        }

        /// <summary>
        /// Keyed by vtable address, so a table shared by several objects is patched once. The
        /// static map also keeps each Vtbl, and the delegate written into native memory, reachable.
        /// </summary>
        static Dictionary<IntPtr, Vtbl> vtbls = new Dictionary<IntPtr, Vtbl>();

        public static void HandleQueryInterface(object This, Type typeOfInterface)
	    {
	        // Null arguments and COM interface types are skipped without any effect.
	        if (This != null && typeOfInterface != null && !typeOfInterface.IsCOMObject)
	        {
	            lock (syncObject)
	            {
	                IntPtr pUnknown = Marshal.GetComInterfaceForObject(This, typeOfInterface);
	                IUnknownStruct unknown = (IUnknownStruct)Marshal.PtrToStructure(pUnknown, typeof(IUnknownStruct));
	                IntPtr pvtbl = unknown.pvtbl;
	                Vtbl vtbl;
	                if (!vtbls.TryGetValue(pvtbl, out vtbl))
	                {
	                    vtbl = new Vtbl(pvtbl);
	                    vtbls.Add(pvtbl, vtbl);
	                }
	                // This releases the reference added by GetComInterfaceForObject, while the
	                // vtable patch stays in place.
	                Marshal.Release(pUnknown);
	            }
	        }
	    }
    }
}
