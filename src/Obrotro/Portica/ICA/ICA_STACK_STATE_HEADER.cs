using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Header of each stack driver's record in the ICA_STACK_QUERY_STATE answer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_STACK_STATE_HEADER
    {
        public SDCLASS SdClass;
        public UInt32 DataLength;
    }
}
