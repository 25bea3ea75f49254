/*
 * Declares the Shell.Application methods that .NET code calls late-bound; Shell inherits all of
 * them, and NameSpace and BrowseForFolder return Folder, another dispatch interface of this
 * library. The DispIds come in blocks whose upper part rises from 0x6002 to 0x6007 through the
 * declaration. Because each call is bound by its DispId, the order of the members does not matter.
 */
namespace Shell32
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Shell automation interface of the Windows shell (Shell.Application), with the members ShellClass
    /// implements. Declared as a dispatch interface, so each call goes through IDispatch by its DispId
    /// and members left out here shift nothing.
    /// </summary>
    [ComImport, Guid("286E6F1B-7113-4355-9562-96B7E9D64C54"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellDispatch6
    {
        /// <summary>
        /// vDir is marshalled as a VARIANT, so either a path string or an integer folder code can
        /// be passed as object.
        /// </summary>
        [DispId(0x60020002)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Folder NameSpace([MarshalAs(UnmanagedType.Struct), In] object vDir);
        /// <summary>
        /// Hwnd and Options go as 32-bit ints. RootFolder is marked Optional, so a C# caller may
        /// leave it out and Type.Missing is sent in its place.
        /// </summary>
        [DispId(0x60020003)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Folder BrowseForFolder([In] int Hwnd, [MarshalAs(UnmanagedType.BStr), In] string Title, [In] int Options, [MarshalAs(UnmanagedType.Struct), In, Optional] object RootFolder);
        /// <summary>
        /// The result is a bare IDispatch object with no typed interface in this library, so
        /// callers reach its members late-bound, for example through dynamic.
        /// </summary>
        [DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Windows();
        [DispId(0x60020005)]
        void Open([MarshalAs(UnmanagedType.Struct), In] object vDir);
        [DispId(0x60020006)]
        void Explore([MarshalAs(UnmanagedType.Struct), In] object vDir);
        [DispId(0x60020007)]
        void MinimizeAll();
        [DispId(0x60020008)]
        void UndoMinimizeALL();
        [DispId(0x60020009)]
        void FileRun();
        [DispId(0x6002000a)]
        void CascadeWindows();
        [DispId(0x6002000b)]
        void TileVertically();
        [DispId(0x6002000c)]
        void TileHorizontally();
        [DispId(0x6002000d)]
        void ShutdownWindows();
        [DispId(0x6002000e)]
        void Suspend();
        [DispId(0x6002000f)]
        void EjectPC();
        [DispId(0x60020010)]
        void SetTime();
        [DispId(0x60020011)]
        void TrayProperties();
        [DispId(0x60020012)]
        void Help();
        [DispId(0x60020013)]
        void FindFiles();
        [DispId(0x60020014)]
        void FindComputer();
        [DispId(0x60020015)]
        void RefreshMenu();
        [DispId(0x60020016)]
        void ControlPanelItem([MarshalAs(UnmanagedType.BStr), In] string bstrDir);
        /// <summary>
        /// Group and Restriction are sent as BSTRs, and the answer comes back as a plain int, not
        /// converted to bool.
        /// </summary>
        [DispId(0x60030000)]
        int IsRestricted([MarshalAs(UnmanagedType.BStr), In] string Group, [MarshalAs(UnmanagedType.BStr), In] string Restriction);
        /// <summary>
        /// Only File is required. The four trailing VARIANT parameters are Optional, so
        /// ShellExecute("notepad.exe") sends Type.Missing for vArgs, vDir, vOperation and vShow.
        /// </summary>
        [DispId(0x60030001)]
        void ShellExecute([MarshalAs(UnmanagedType.BStr), In] string File, [MarshalAs(UnmanagedType.Struct), In, Optional] object vArgs, [MarshalAs(UnmanagedType.Struct), In, Optional] object vDir, [MarshalAs(UnmanagedType.Struct), In, Optional] object vOperation, [MarshalAs(UnmanagedType.Struct), In, Optional] object vShow);
        [DispId(0x60030002)]
        void FindPrinter([MarshalAs(UnmanagedType.BStr), In, Optional] string Name, [MarshalAs(UnmanagedType.BStr), In, Optional] string location, [MarshalAs(UnmanagedType.BStr), In, Optional] string model);
        [DispId(0x60030003)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetSystemInformation([MarshalAs(UnmanagedType.BStr), In] string Name);
        /// <summary>
        /// This member and the service queries below return a VARIANT as object, so the caller must
        /// cast or unbox the result itself. Persistent is a required VARIANT with no default.
        /// </summary>
        [DispId(0x60030004)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ServiceStart([MarshalAs(UnmanagedType.BStr), In] string ServiceName, [MarshalAs(UnmanagedType.Struct), In] object Persistent);
        [DispId(0x60030005)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ServiceStop([In, MarshalAs(UnmanagedType.BStr)] string ServiceName, [MarshalAs(UnmanagedType.Struct), In] object Persistent);
        [DispId(0x60030006)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object IsServiceRunning([In, MarshalAs(UnmanagedType.BStr)] string ServiceName);
        [DispId(0x60030007)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object CanStartStopService([MarshalAs(UnmanagedType.BStr), In] string ServiceName);
        [DispId(0x60030008)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ShowBrowserBar([In, MarshalAs(UnmanagedType.BStr)] string bstrClsid, [MarshalAs(UnmanagedType.Struct), In] object bShow);
        /// <summary>
        /// varFile is a required VARIANT, while bstrCategory is an optional BSTR that a C# caller
        /// may omit.
        /// </summary>
        [DispId(0x60040000)]
        void AddToRecent([MarshalAs(UnmanagedType.Struct), In] object varFile, [In, Optional, MarshalAs(UnmanagedType.BStr)] string bstrCategory);
        [DispId(0x60050000)]
        void WindowsSecurity();
        [DispId(0x60050001)]
        void ToggleDesktop();
        [DispId(0x60050002)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ExplorerPolicy([MarshalAs(UnmanagedType.BStr), In] string bstrPolicyName);
        /// <summary>
        /// Unlike IsRestricted, the result here is declared bool, so the interop layer converts the
        /// VARIANT reply to a .NET bool.
        /// </summary>
        [DispId(0x60050003)]
        bool GetSetting([In] int lSetting);
        [DispId(0x60060000)]
        void WindowSwitcher();
        /// <summary>
        /// The 0x6006 and 0x6007 blocks each hold a single parameterless member.
        /// </summary>
        [DispId(0x60070000)]
        void SearchCommand();
    }
}
