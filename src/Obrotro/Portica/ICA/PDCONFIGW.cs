/*
 * Describes one protocol-driver entry of the winstation configuration for marshalling. The
 * sequential Unicode layout keeps the fields in declared order, and each name string is a fixed
 * block of DLL_NAME_LENGTH + 1 UTF-16 characters, the extra one holding the terminator.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Protocol driver configuration of one stack level (Pd[STACK_TD_PD_ICA] is the transport driver).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PDCONFIGW
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PDCONFIG2W
        {
            public SDCLASS SdClass;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string PdName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string PdDll;
            public UInt32 PdFlag;
            public UInt32 OutBufLength;
            public UInt32 OutBufCount;
            public UInt32 OutBufDelay;
            public UInt32 InteractiveDelay;
            public UInt32 PortNumber;
        }

        public PDCONFIG2W Create;
    }
}
