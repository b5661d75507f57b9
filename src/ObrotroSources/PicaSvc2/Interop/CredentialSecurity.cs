/*
 * Gives managed code one entry point per function of a native credential library that ships as a
 * 32-bit and a 64-bit DLL with the same export names. Each public wrapper checks the pointer size
 * of the running process and forwards its arguments unchanged to the matching import, so callers
 * never choose a DLL themselves. Hashing and encryption hand back unmanaged buffers as out
 * pointers and lengths, which the caller later passes to the free functions. No exceptions are
 * caught here, so a missing DLL surfaces at the caller on first use.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Interop
{
    static class CredentialSecurity
    {
        /// <summary>
        /// Each export is declared twice, and EntryPoint maps both managed names to one native
        /// name. P/Invoke loads a library on its first call, so only the DLL for the current
        /// bitness is loaded through the wrappers below.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_QueryMaxVersion")]
        public static extern int CredSec_QueryMaxVersion32Bit();
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_QueryMaxVersion")]
        public static extern int CredSec_QueryMaxVersion64Bit();

        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_SelectVersion")]
        public static extern int CredSec_SelectVersion32Bit(Int32 maxVersion);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_SelectVersion")]
        public static extern int CredSec_SelectVersion64Bit(Int32 maxVersion);

        /// <summary>
        /// CharSet.Unicode marshals the ticket as a UTF-16 string. The hash comes back only as a
        /// pointer and a length, and nothing here copies that data into managed memory.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_HashTicket", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_HashTicket32Bit(Int32 version, String ticket, out IntPtr hash, out Int32 length);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_HashTicket", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_HashTicket64Bit(Int32 version, String ticket, out IntPtr hash, out Int32 length);

        /// <summary>
        /// The password goes in as a raw pointer rather than a string, so the caller supplies and
        /// keeps the unmanaged memory holding it.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_EncryptPassword", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_EncryptPassword32Bit(Int32 version, IntPtr password, String ticket, out IntPtr encryptedData, out Int32 length);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_EncryptPassword", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_EncryptPassword64Bit(Int32 version, IntPtr password, String ticket, out IntPtr encryptedData, out Int32 length);

        /// <summary>
        /// [In] copies the encrypted bytes to native code only, so changes made on the native side
        /// are not copied back into the array. The length is passed separately from the array.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_DecryptPassword", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_DecryptPassword32Bit(Int32 version, [In] byte[] encryptedData, Int32 length, String ticket, out IntPtr password);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_DecryptPassword", CharSet = CharSet.Unicode)]
        public static extern bool CredSec_DecryptPassword64Bit(Int32 version, [In] byte[] encryptedData, Int32 length, String ticket, out IntPtr password);

        /// <summary>
        /// FreeMemory takes a pointer plus a length, the same pair that HashTicket and
        /// EncryptPassword return. FreePassword takes only a pointer, the shape DecryptPassword
        /// returns. These bool returns have no MarshalAs, so they use the default four-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_FreeMemory")]
        public static extern bool CredSec_FreeMemory32Bit(IntPtr memory, Int32 length);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_FreeMemory")]
        public static extern bool CredSec_FreeMemory64Bit(IntPtr memory, Int32 length);

        [DllImport("CredentialSecurity.dll", EntryPoint = "CredSec_FreePassword")]
        public static extern bool CredSec_FreePassword32Bit(IntPtr password);
        [DllImport("CredentialSecurity64.dll", EntryPoint = "CredSec_FreePassword")]
        public static extern bool CredSec_FreePassword64Bit(IntPtr password);

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. A 32-bit process on a 64-bit
        /// OS still gets 4, so it uses CredentialSecurity.dll.
        /// </summary>
        private static bool Is64BitProcess => IntPtr.Size == 8;

        /// <summary>
        /// Example: in a 64-bit process this calls CredSec_QueryMaxVersion64Bit, so
        /// CredentialSecurity64.dll must be loadable; a 32-bit process needs CredentialSecurity.dll
        /// instead.
        /// </summary>
        public static Int32 CredSec_QueryMaxVersion()
        {
            if (Is64BitProcess)
            {
                return CredSec_QueryMaxVersion64Bit();
            }

            return CredSec_QueryMaxVersion32Bit();
        }

        public static Int32 CredSec_SelectVersion(Int32 maxVersion)
        {
            if (Is64BitProcess)
            {
                return CredSec_SelectVersion64Bit(maxVersion);
            }

            return CredSec_SelectVersion32Bit(maxVersion);
        }

        public static bool CredSec_HashTicket(Int32 version, String ticket, out IntPtr hash, out Int32 length)
        {
            if (Is64BitProcess)
            {
                return CredSec_HashTicket64Bit(version, ticket, out hash, out length);
            }

            return CredSec_HashTicket32Bit(version, ticket, out hash, out length);
        }

        public static bool CredSec_EncryptPassword(Int32 version, IntPtr password, String ticket, out IntPtr encryptedData, out Int32 length)
        {
            if (Is64BitProcess)
            {
                return CredSec_EncryptPassword64Bit(version, password, ticket, out encryptedData, out length);
            }

            return CredSec_EncryptPassword32Bit(version, password, ticket, out encryptedData, out length);
        }

        public static bool CredSec_DecryptPassword(Int32 version, [In] byte[] encryptedData, Int32 length, String ticket, out IntPtr password)
        {
            if (Is64BitProcess)
            {
                return CredSec_DecryptPassword64Bit(version, encryptedData, length, ticket, out password);
            }

            return CredSec_DecryptPassword32Bit(version, encryptedData, length, ticket, out password);
        }

        public static bool CredSec_FreeMemory(IntPtr memory, Int32 length)
        {
            if (Is64BitProcess)
            {
                return CredSec_FreeMemory64Bit(memory, length);
            }

            return CredSec_FreeMemory32Bit(memory, length);
        }

        public static bool CredSec_FreePassword(IntPtr password)
        {
            if (Is64BitProcess)
            {
                return CredSec_FreePassword64Bit(password);
            }

            return CredSec_FreePassword32Bit(password);
        }
    }
}
