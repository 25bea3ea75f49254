/*
 * Wraps a native shell item object. Creating it instantiates the COM class by its CLSID, and each
 * extern member forwards through COM interop. Verbs are passed as optional VARIANTs, so they can
 * be omitted, and ExtendedProperty returns a VARIANT looked up by property name.
 */
namespace Shell32
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// DefaultMember makes Name the member that late-bound callers reach by default.
    /// </summary>
    [Guid("2FE352EA-FD1F-11D2-B1F4-00C04F8EEB3E"), ComImport, ClassInterface((short) 0), DefaultMember("Name")]
    public class ShellFolderItemClass : FolderItem2, ShellFolderItem
    {
        [DispId(0x6002000f), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern FolderItemVerbs Verbs();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020010)]
        public virtual extern void InvokeVerb([MarshalAs(UnmanagedType.Struct), In, Optional] object vVerb);
        [DispId(0x60030000), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void InvokeVerbEx([MarshalAs(UnmanagedType.Struct), In, Optional] object vVerb, [In, MarshalAs(UnmanagedType.Struct), Optional] object vArgs);
        /// <summary>
        /// The result's runtime type depends on the VARIANT the native call returns; an empty
        /// VARIANT arrives as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030001)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ExtendedProperty([MarshalAs(UnmanagedType.BStr), In] string bstrPropName);
    }
}
