/*
 * Sends a message through one of two native libraries, choosing the 32-bit or 64-bit build at run
 * time. Callers use PICASendMessage, which checks the process pointer size and passes every
 * argument through unchanged, including the response value by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    static class PicaWsAPI
    {
        /// <summary>
        /// Both imports bind the same native entry point with Unicode string marshalling; only the
        /// library name differs.
        /// </summary>
        [DllImport("PicaWSApi.dll", EntryPoint = "PICASendMessage", CharSet = CharSet.Unicode)]
        public static extern uint PICASendMessage32Bit(IntPtr hServer, uint SessionId, string Title,
            uint TitleByteCount, string Message, uint MessageByteCount, uint Style, uint Timeout,
            ref uint response, [MarshalAs(UnmanagedType.Bool)] bool bWait);

        [DllImport("PicaWSApi64.dll", EntryPoint = "PICASendMessage", CharSet = CharSet.Unicode)]
        public static extern uint PICASendMessage64Bit(IntPtr hServer, uint SessionId, string Title,
            uint TitleByteCount, string Message, uint MessageByteCount, uint Style, uint Timeout,
            ref uint response, [MarshalAs(UnmanagedType.Bool)] bool bWait);

        public static bool Is64BitProcess
        {
            get
            {
                // Pointers are 8 bytes in a 64-bit process and 4 in a 32-bit one.
                return IntPtr.Size == 8;
            }
        }

        public static uint PICASendMessage(IntPtr hServer, uint SessionId, string Title,
            uint TitleByteCount, string Message, uint MessageByteCount, uint Style, uint Timeout,
            ref uint response, [MarshalAs(UnmanagedType.Bool)] bool bWait)
        {
            // A process cannot load a native library of the other bitness, so the import must
            // match the pointer size.
            if (Is64BitProcess)
            {
                return PICASendMessage64Bit(hServer, SessionId, Title, TitleByteCount, Message, MessageByteCount,
                            Style, Timeout, ref response, bWait);
            }
            else
            {
                return PICASendMessage32Bit(hServer, SessionId, Title, TitleByteCount, Message, MessageByteCount,
                            Style, Timeout, ref response, bWait);
            }
        }
    }
}
