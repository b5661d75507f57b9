// Stand-in for advapi32.dll's token and security-descriptor calls (GetTokenInformation, DuplicateToken,
// ConvertStringSecurityDescriptorToSecurityDescriptor) and the enums/constants their callers name.
// Security descriptors are parsed from SDDL for real and handed out in self-relative binary form as local
// memory (freed with Kernel32.LocalFree). Windows access tokens do not exist on Linux: the token calls fail
// with ERROR_INVALID_HANDLE, which the callers log (effect: the user is not found in a group).
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Utils.Advapi32
{
    public static class Advapi32
    {
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_UNKNOWN_REVISION = 1305;
        private const uint SDDL_REVISION_1 = 1;

        public enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin,
            TokenElevationType,
            TokenLinkedToken
        }

        public enum TOKEN_ELEVATION_TYPE
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull,
            TokenElevationTypeLimited
        }

        [Flags]
        public enum SidAttributeFlags : uint
        {
            SE_GROUP_USE_FOR_DENY_ONLY = 0x00000010
        }

        public enum SecurityImpersonationLevel
        {
            SecurityAnonymous = 0,
            SecurityIdentification,
            SecurityImpersonation
        }

        /// <summary>No Windows access token exists here: fails with ERROR_INVALID_HANDLE.</summary>
        public static bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass,
                                               IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength)
        {
            returnLength = 0;
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return false;
        }

        /// <summary>No Windows access token exists here: fails with ERROR_INVALID_HANDLE.</summary>
        public static bool DuplicateToken(IntPtr existingTokenHandle, SecurityImpersonationLevel impersonationLevel,
                                          ref IntPtr duplicateTokenHandle)
        {
            duplicateTokenHandle = IntPtr.Zero;
            LastError.Set(LastError.ERROR_INVALID_HANDLE);
            return false;
        }

        /// <summary>
        /// Parses an SDDL string into a self-relative security descriptor in local memory (free it with
        /// Kernel32.LocalFree); size receives its length in bytes.
        /// </summary>
        public static bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor,
                                                                              uint stringSDRevision,
                                                                              out IntPtr securityDescriptor,
                                                                              out ulong securityDescriptorSize)
        {
            securityDescriptor = IntPtr.Zero;
            securityDescriptorSize = 0;

            if (stringSDRevision != SDDL_REVISION_1)
            {
                LastError.Set(ERROR_UNKNOWN_REVISION);
                return false;
            }

            byte[] binary;
            try
            {
                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(stringSecurityDescriptor);
                binary = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(binary, 0);
            }
            catch (Exception)
            {
                LastError.Set(LastError.ERROR_INVALID_PARAMETER);
                return false;
            }

            securityDescriptor = Kernel32.Kernel32.LocalAlloc(binary.Length);
            Marshal.Copy(binary, 0, securityDescriptor, binary.Length);
            securityDescriptorSize = (ulong)binary.Length;
            return true;
        }
    }
}
