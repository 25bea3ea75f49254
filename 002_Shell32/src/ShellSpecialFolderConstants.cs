/*
 * Numeric identifiers for shell special folders, listed alphabetically rather than by value. They
 * are distinct codes, not flags, and values run from 0 to 0x30 with 1, 12 to 15 and 42 to 47
 * unnamed.
 */
namespace Shell32
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("CA31EA20-48D0-11CF-8350-444553540000")]
    public enum ShellSpecialFolderConstants
    {
        ssfALTSTARTUP = 0x1d,
        ssfAPPDATA = 0x1a,
        ssfBITBUCKET = 10,
        ssfCOMMONALTSTARTUP = 30,
        ssfCOMMONAPPDATA = 0x23,
        ssfCOMMONDESKTOPDIR = 0x19,
        ssfCOMMONFAVORITES = 0x1f,
        ssfCOMMONPROGRAMS = 0x17,
        ssfCOMMONSTARTMENU = 0x16,
        ssfCOMMONSTARTUP = 0x18,
        ssfCONTROLS = 3,
        ssfCOOKIES = 0x21,
        ssfDESKTOP = 0,
        ssfDESKTOPDIRECTORY = 0x10,
        ssfDRIVES = 0x11,
        ssfFAVORITES = 6,
        ssfFONTS = 20,
        ssfHISTORY = 0x22,
        ssfINTERNETCACHE = 0x20,
        ssfLOCALAPPDATA = 0x1c,
        ssfMYPICTURES = 0x27,
        ssfNETHOOD = 0x13,
        ssfNETWORK = 0x12,
        ssfPERSONAL = 5,
        ssfPRINTERS = 4,
        ssfPRINTHOOD = 0x1b,
        ssfPROFILE = 40,
        ssfPROGRAMFILES = 0x26,
        /// <summary>
        /// 0x30 is 48, not 30; ssfCOMMONALTSTARTUP holds decimal 30 (0x1e), because the literals
        /// here mix decimal and hex.
        /// </summary>
        ssfPROGRAMFILESx86 = 0x30,
        ssfPROGRAMS = 2,
        ssfRECENT = 8,
        ssfSENDTO = 9,
        ssfSTARTMENU = 11,
        ssfSTARTUP = 7,
        ssfSYSTEM = 0x25,
        ssfSYSTEMx86 = 0x29,
        ssfTEMPLATES = 0x15,
        ssfWINDOWS = 0x24
    }
}
