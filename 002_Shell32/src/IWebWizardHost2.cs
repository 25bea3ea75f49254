/*
 * Declares a dual COM interface that lets managed code drive a native wizard host: navigation, the
 * button state, header text, a caption, named properties, and a string-signing call. Late-bound
 * callers reach each member by its DispId. Vtable callers reach it by its position, and strings
 * cross as BSTRs.
 */
namespace Shell32
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeLibType 0x1040 is FDispatchable plus FDual. The runtime gives vtable slots in
    /// declaration order after IDispatch's, so reordering members here would call the wrong native
    /// methods.
    /// </summary>
    [Guid("F9C013DC-3C23-4041-8E39-CFB402F7EA59"), DefaultMember("FinalBack"), TypeLibType((short) 0x1040), ComImport]
    public interface IWebWizardHost2 : IWebWizardHost
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
        void FinalBack();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void FinalNext();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void Cancel();
        /// <summary>
        /// Caption is one dispatch member, DispId 3, with a get slot followed by a set slot.
        /// </summary>
        [DispId(3)]
        string Caption { [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property is a named property exposed as two methods sharing DispId 4, with set_Property
        /// before get_Property to match slot order. pvProperty travels by reference as a VARIANT.
        /// </summary>
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void set_Property([In, MarshalAs(UnmanagedType.BStr)] string bstrPropertyName, [MarshalAs(UnmanagedType.Struct), In] ref object pvProperty);
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object get_Property([In, MarshalAs(UnmanagedType.BStr)] string bstrPropertyName);
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        void SetWizardButtons([In] bool vfEnableBack, [In] bool vfEnableNext, [In] bool vfLastPage);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
        void SetHeaderText([MarshalAs(UnmanagedType.BStr), In] string bstrHeaderTitle, [MarshalAs(UnmanagedType.BStr), In] string bstrHeaderSubtitle);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string SignString([MarshalAs(UnmanagedType.BStr), In] string Value);
    }
}
