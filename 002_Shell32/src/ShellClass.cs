/*
 * Exposes the shell's automation object to managed code. Creating a ShellClass instantiates the
 * COM class with this CLSID, and each extern method has no managed body and forwards through COM
 * interop to that instance. Parameters typed object cross as VARIANTs and strings as BSTRs. Folder
 * and IDispatch results come back as runtime-callable wrappers over native objects.
 */
namespace Shell32
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ClassInterface 0 is ClassInterfaceType.None, so no class interface is generated and the
    /// object is reached only through the interfaces it lists. TypeLibType 2 is FCanCreate.
    /// </summary>
    [Guid("13709620-C279-11CE-A49E-444553540000"), TypeLibType((short) 2), ComImport, ClassInterface((short) 0)]
    public class ShellClass : IShellDispatch6, Shell
    {
        /// <summary>
        /// vDir is a VARIANT, so it can carry a path string or a numeric folder constant such as a
        /// ShellSpecialFolderConstants value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern Folder NameSpace([MarshalAs(UnmanagedType.Struct), In] object vDir);
        /// <summary>
        /// Hwnd and Options cross as plain 32-bit ints. When RootFolder is omitted, the C# compiler
        /// supplies Type.Missing, which reaches the native side as VT_ERROR with
        /// DISP_E_PARAMNOTFOUND.
        /// </summary>
        [DispId(0x60020003), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern Folder BrowseForFolder([In] int Hwnd, [MarshalAs(UnmanagedType.BStr), In] string Title, [In] int Options, [MarshalAs(UnmanagedType.Struct), In, Optional] object RootFolder);
        /// <summary>
        /// The result is a late-bound IDispatch object, so its members are reached by name, for
        /// example through dynamic.
        /// </summary>
        [DispId(0x60020004), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Windows();
        [DispId(0x60020005), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Open([MarshalAs(UnmanagedType.Struct), In] object vDir);
        [DispId(0x60020006), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Explore([MarshalAs(UnmanagedType.Struct), In] object vDir);
        /// <summary>
        /// None of the parameterless void methods return a status. A failing HRESULT is thrown as
        /// an exception: a COMException unless it maps to a specific .NET type.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020007)]
        public virtual extern void MinimizeAll();
        [DispId(0x60020008), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void UndoMinimizeALL();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020009)]
        public virtual extern void FileRun();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000a)]
        public virtual extern void CascadeWindows();
        [DispId(0x6002000b), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TileVertically();
        [DispId(0x6002000c), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TileHorizontally();
        [DispId(0x6002000d), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ShutdownWindows();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6002000e)]
        public virtual extern void Suspend();
        [DispId(0x6002000f), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void EjectPC();
        [DispId(0x60020010), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetTime();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020011)]
        public virtual extern void TrayProperties();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020012)]
        public virtual extern void Help();
        [DispId(0x60020013), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FindFiles();
        [DispId(0x60020014), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FindComputer();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020015)]
        public virtual extern void RefreshMenu();
        [DispId(0x60020016), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ControlPanelItem([MarshalAs(UnmanagedType.BStr), In] string bstrDir);
        /// <summary>
        /// DispIds move from the 0x6002 block to 0x6003 here and later to 0x6004 through 0x6007.
        /// Late-bound callers locate members by these numbers, so changing one breaks dispatch to
        /// that member.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030000)]
        public virtual extern int IsRestricted([MarshalAs(UnmanagedType.BStr), In] string Group, [MarshalAs(UnmanagedType.BStr), In] string Restriction);
        /// <summary>
        /// Only File is required. vArgs, vDir, vOperation and vShow are optional VARIANTs, and each
        /// omitted one is sent as a missing VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030001)]
        public virtual extern void ShellExecute([MarshalAs(UnmanagedType.BStr), In] string File, [MarshalAs(UnmanagedType.Struct), In, Optional] object vArgs, [MarshalAs(UnmanagedType.Struct), In, Optional] object vDir, [MarshalAs(UnmanagedType.Struct), In, Optional] object vOperation, [MarshalAs(UnmanagedType.Struct), In, Optional] object vShow);
        /// <summary>
        /// The three optional strings are not object parameters, so an omitted one is passed as
        /// null rather than as a missing VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030002)]
        public virtual extern void FindPrinter([MarshalAs(UnmanagedType.BStr), In, Optional] string Name, [MarshalAs(UnmanagedType.BStr), In, Optional] string location, [MarshalAs(UnmanagedType.BStr), In, Optional] string model);
        /// <summary>
        /// The VARIANT result arrives as object, so callers must test its runtime type; an empty
        /// VARIANT comes back as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030003)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetSystemInformation([MarshalAs(UnmanagedType.BStr), In] string Name);
        /// <summary>
        /// The service methods all return VARIANTs rather than typed values. Persistent is also a
        /// VARIANT, so a boxed bool is sent as VT_BOOL.
        /// </summary>
        [DispId(0x60030004), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ServiceStart([MarshalAs(UnmanagedType.BStr), In] string ServiceName, [MarshalAs(UnmanagedType.Struct), In] object Persistent);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030005)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ServiceStop([In, MarshalAs(UnmanagedType.BStr)] string ServiceName, [MarshalAs(UnmanagedType.Struct), In] object Persistent);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60030006)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object IsServiceRunning([In, MarshalAs(UnmanagedType.BStr)] string ServiceName);
        [DispId(0x60030007), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object CanStartStopService([MarshalAs(UnmanagedType.BStr), In] string ServiceName);
        [DispId(0x60030008), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ShowBrowserBar([In, MarshalAs(UnmanagedType.BStr)] string bstrClsid, [MarshalAs(UnmanagedType.Struct), In] object bShow);
        /// <summary>
        /// varFile is a VARIANT; bstrCategory is an optional BSTR that is null when omitted.
        /// </summary>
        [DispId(0x60040000), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void AddToRecent([MarshalAs(UnmanagedType.Struct), In] object varFile, [In, Optional, MarshalAs(UnmanagedType.BStr)] string bstrCategory);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60050000)]
        public virtual extern void WindowsSecurity();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60050001)]
        public virtual extern void ToggleDesktop();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60050002)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object ExplorerPolicy([MarshalAs(UnmanagedType.BStr), In] string bstrPolicyName);
        /// <summary>
        /// With no MarshalAs, the bool result uses the COM interop default, VARIANT_BOOL.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60050003)]
        public virtual extern bool GetSetting([In] int lSetting);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60060000)]
        public virtual extern void WindowSwitcher();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60070000)]
        public virtual extern void SearchCommand();
    }
}
