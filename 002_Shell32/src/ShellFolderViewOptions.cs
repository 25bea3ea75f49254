/*
 * Powers of two that combine with |. Without [Flags], SFVVO_SHOWALLOBJECTS | SFVVO_SHOWEXTENSIONS
 * (0x1 | 2 = 3) prints as "3" from ToString.
 */
namespace Shell32
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("742A99A0-C77E-11D0-A32C-00A0C91EEDBA")]
    public enum ShellFolderViewOptions
    {
        SFVVO_DESKTOPHTML = 0x200,
        SFVVO_DOUBLECLICKINWEBVIEW = 0x80,
        SFVVO_SHOWALLOBJECTS = 0x1,
        SFVVO_SHOWCOMPCOLOR = 8,
        SFVVO_SHOWEXTENSIONS = 2,
        SFVVO_SHOWSYSFILES = 0x20,
        SFVVO_WIN95CLASSIC = 0x40
    }
}
