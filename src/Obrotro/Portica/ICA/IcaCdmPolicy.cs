/*
 * Turns a session's drive-redirection policies into a set of drive flags and sends them to the
 * stack in one device I/O control. The virtual-channel policy is checked first, and only when it
 * allows drive redirection is each drive-kind policy read and its flag OR-ed in. The flags go down
 * as a 4-byte unsigned input with no output buffer. The result is true only when a stack was given
 * and the call reported success.
 */
using System;
using System.Reflection;
using Obrotro.ICA;
using Obrotro.Portica.ICA.Ioctl;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Client drive mapping (CDM) policy of a user, pushed to the winstation driver at logon so that the
    /// client only maps the drive kinds the policy allows.
    /// </summary>
    internal static class IcaCdmPolicy
    {
        // Compute the session's CDM drive flags from policy and send them down the stack.
        public static bool PushCdmPoliciesToWd(IcaClientStack stack, uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "SessionId: {0}", sessionId);

            // Starting from zero means a session whose drive redirection is off still gets a flag
            // value sent, namely 0.
            CdmDriveDeviceFlags flags = 0;
            VCPoliciesAccessors vcPolicies = new VCPoliciesAccessors((int)sessionId);
            if (vcPolicies.AllowDriveRedir)
            {
                CdmPoliciesAccessors cdmPolicies = new CdmPoliciesAccessors((int)sessionId);
                if (cdmPolicies.AllowFloppyDrives)
                {
                    // Policy and flag names differ here: floppy drives set CDM_REMOVEABLE, while
                    // removable drives set CDM_USB.
                    flags |= CdmDriveDeviceFlags.CDM_REMOVEABLE;
                }
                if (cdmPolicies.AllowFixedDrives)
                {
                    flags |= CdmDriveDeviceFlags.CDM_FIXED;
                }
                if (cdmPolicies.AllowNetworkDrives)
                {
                    flags |= CdmDriveDeviceFlags.CDM_REMOTE;
                }
                if (cdmPolicies.AllowCdromDrives)
                {
                    flags |= CdmDriveDeviceFlags.CDM_CDROM;
                }
                if (cdmPolicies.AllowRemoveableDrives)
                {
                    flags |= CdmDriveDeviceFlags.CDM_USB;
                }
                if (cdmPolicies.ReadOnlyMappedDrive)
                {
                    // Read-only is added on top of the kind flags, so fixed drives that are
                    // read-only give CDM_FIXED | CDM_READONLY.
                    flags |= CdmDriveDeviceFlags.CDM_READONLY;
                }
            }
            trace.Log(FunctionTraceLevel.Debug, "CDM drive flags: {0}", flags);

            bool success = false;
            // With a null stack nothing is sent and the method returns false.
            if (stack != null)
            {
                // The input buffer lives only for the call and is disposed as soon as
                // DeviceIoControl returns.
                using (UnmanagedBuffer input = UnmanagedBuffer.AllocCopy((uint)flags, MethodBase.GetCurrentMethod()))
                {
                    success = stack.DeviceIoControl(IOCTL.ICA_STACK_SET_CDM_POLICY, input, null);
                }
            }

            trace.Exit("Result: {0}", success);
            return success;
        }
    }
}
