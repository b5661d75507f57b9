using System;
using System.Runtime.InteropServices;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Portica
{
    /// <summary>
    /// Implements injection of SAS into the VM, or systems without SAS event path.
    /// </summary>
    internal class SAS
    {
        /// <remarks>
        /// Key in localized keyboard layout can never be the same with non-localized keyboard layout
        /// The input is non-localized form, it needs to be converted (mapped) to localized form to get right output.
        ///
        /// Since scancodes for non-latin characters can vary widely with keyboard locale we need
        /// to use virtual scancodes for DEL, ALT, and CTRL keys.
        /// 
        /// But currently below function is implemented using simple scancodes for now
        /// just to mirror the 4.9 implementation.  Hence the actual send of below function does 
        /// not work in localized environment, otherwise few more software needs to be deployed.
        /// </remarks>
        private const ushort KEY_CTRL = 0x1d;  // Make Code for Key Left Ctrl
        private const ushort KEY_ALT = 0x38;   // Make Code for Key Left Alt
        private const ushort KEY_DEL = 0x53;   // Make Code for Key Del

        private const ushort KEY_MAKE = 0;
        private const ushort KEY_BREAK = 1;

        /// <summary>
        /// the structure of input data to the clinet (VDKBD)
        /// I had to change the declared alignment from 2 to 1 because the C++ data structure fields are byte aligned and the offsets into the structure need to be honored.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct KEYBOARD_INPUT_DATA
        {
            // VDIN_INPUT_DATA - generic input structure for VD
            public ushort UnitId;        // For Keyboard data, this field indicates if the scancode is based 
            // on IBM XT keyboard specification.

            public ushort MakeCode;     // - scan code for the key being pressed
            public ushort Flags;        // Flags allows interpretation of incomming scancode 
            // VDKBD_INPUT_DATA
            public ushort Reserved;
            public uint ExtraInformation;
        } ;

        /// <summary>
        /// This function simulates SAS by injecting ctrl-alt-del on local machine, 
        /// with the hope to trigger the SAS message on GINA system, which uses
        /// SAS for login (NTLM).
        /// </summary>
        public static bool InjectSAS()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool ret = false;
            IntPtr g_hIcaIntChannel = IntPtr.Zero;
            IntPtr unmanagedPointer = IntPtr.Zero;

            // The strategy is to emulate ctrl-alt-del as input.
            // The Ctrl-Alt-Del have the following basic scancode make codes: 

            // CONTROL = 1d, ALT = 38 and DEL = 53 
            //
            // The sequence is sent with the following flags:

            // CONTROL DOWN - (flags = 0) 
            // ALT DOWN     - (flags = 0) 
            // DEL DOWN     - (flags = 0)
            // DEL UP       - (flags = 1) 
            // ALT UP       - (flags = 1) 
            // CONTROL UP   - (flags = 1)

            // The Microsoft Windows GINA implementation will only
            // pop up the windows security dialog box or the login dialog box if there is a press
            // (make, vs. break flags) of the delete key, followed by a release (break). Therefore,
            // we are using the flags settings above, for delete key in particular, as it is required
            // by the winlogon dialog detection implementation.

            // The Microsoft NTLM dialog will display both on up and down of DEL key. As a matter of 
            // consistency, we use the same CAD key-injection sequence for state change detection.

            KEYBOARD_INPUT_DATA[] wts_cad = new KEYBOARD_INPUT_DATA[6];
            // control make
            wts_cad[0].MakeCode = KEY_CTRL;
            wts_cad[0].Flags = KEY_MAKE;
            // alt make
            wts_cad[1].MakeCode = KEY_ALT;
            wts_cad[1].Flags = KEY_MAKE;
            // del make
            wts_cad[2].MakeCode = KEY_DEL;
            wts_cad[2].Flags = KEY_MAKE;

            // del break
            wts_cad[3].MakeCode = KEY_DEL;
            wts_cad[3].Flags = KEY_BREAK;

            // alt break
            wts_cad[4].MakeCode = KEY_ALT;
            wts_cad[4].Flags = KEY_BREAK;


            // control break
            wts_cad[5].MakeCode = KEY_CTRL;
            wts_cad[5].Flags = KEY_BREAK;


            try
            {
                // open keyboard channel
                uint rc = Pica.OpenChannel(IntPtr.Zero, CHANNELCLASS.KEYBOARD, null, out g_hIcaIntChannel);

                if (rc == (uint)(Constants.CLIENT_STATUS_SUCCESS))
                {
                    int structSize = Marshal.SizeOf(wts_cad[0]);
                    int bufSize = structSize * wts_cad.Length;
                    unmanagedPointer = Marshal.AllocHGlobal(bufSize);

                    unsafe
                    {
                        // Copy the array to unmanaged memory.
                        byte* p = (byte*)unmanagedPointer.ToPointer();
                        for (int i = 0; i < wts_cad.Length; i++)
                        {
                            IntPtr p1 = new IntPtr(p);
                            Marshal.StructureToPtr(wts_cad[i], p1, false);
                            p += structSize;
                        }
                    }

                    uint outSize;

                    // Ioctl ICASIOCTL_INDATA, this tells the client to inject CAD
                    rc = Pica.IOCTLChannel(g_hIcaIntChannel, 0x80000803u, unmanagedPointer, (uint)bufSize, IntPtr.Zero, 0, out outSize);

                    if (rc != (uint)(Constants.CLIENT_STATUS_SUCCESS))
                    {
                        ret = false;
                        trace.Log(FunctionTraceLevel.Error, "Pica.IOCTLChannel failed with error: {0}", rc);
                    }
                    else
                    {
                        ret = true;
                    }
                }

                else
                {
                    ret = false;
                    trace.Log(FunctionTraceLevel.Error, "Pica.OpenChannel failed with error: {0}", rc);
                }
            }
            finally
            {
                // close kb channel if opened
                if (g_hIcaIntChannel != IntPtr.Zero)
                {
                    uint closeRc = Pica.CloseChannel(g_hIcaIntChannel);
                    if (closeRc != (uint)Constants.CLIENT_STATUS_SUCCESS)
                    {
                        trace.Log(FunctionTraceLevel.Error, "Pica.CloseChannel failed with error: {0}", closeRc);
                    }
                }

                if (unmanagedPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(unmanagedPointer);
                }
            }

            trace.Exit();
            return ret;
        }
    }


}
