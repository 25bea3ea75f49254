/*
 * Wraps a native shell link object; each extern method forwards through COM interop to the
 * instance created from this CLSID.
 */
namespace Shell32
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ClassInterface((short) 0), Guid("11219420-1768-11D1-95BE-00609797EA4F"), ComImport]
    public class ShellLinkObjectClass : IShellLinkDual2, ShellLinkObject
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000c)]
        public virtual extern void Resolve([In] int fFlags);
        /// <summary>
        /// The int result and the out BSTR both come from the native call; the marshaler converts
        /// the BSTR to a string and frees the native copy.
        /// </summary>
        [DispId(0x6002000d), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int GetIconLocation([MarshalAs(UnmanagedType.BStr)] out string pbs);
        [DispId(0x6002000e), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetIconLocation([MarshalAs(UnmanagedType.BStr), In] string bs, [In] int iIcon);
        /// <summary>
        /// vWhere is optional; when omitted, a missing VARIANT is passed.
        /// </summary>
        [DispId(0x6002000f), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Save([MarshalAs(UnmanagedType.Struct), In, Optional] object vWhere);
    }
}
