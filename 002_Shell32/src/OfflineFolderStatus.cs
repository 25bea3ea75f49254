/*
 * Lists the states an offline folder can report; the values are distinct codes, not bit flags.
 */
namespace Shell32
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("35F1A0D0-3E9A-11D2-8499-005345000000")]
    public enum OfflineFolderStatus
    {
        OFS_INACTIVE = -1,
        OFS_DIRTYCACHE = 3,
        OFS_OFFLINE = 1,
        OFS_ONLINE = 0,
        OFS_SERVERBACK = 2
    }
}
