/*
 * Result codes in HRESULT form: S_OK is zero for success, and each failure code has the top bit
 * set, so it reads as a negative Int32. The hex literals exceed Int32.MaxValue, so unchecked casts
 * reinterpret their bits instead of failing to compile; for example, 0x80009001 becomes
 * -2147446783. The twelve failure codes run in sequence from 0x80009001 to 0x8000900C.
 */
using System;

namespace Obrotro.Portica
{
    public static class HResult
    {
        public const Int32 S_OK                         = 0;

        //  Auth Manager Values
        public const Int32 E_INVALID_SESSIONKEY         = unchecked((Int32)(0x80009001));
        public const Int32 E_INVALID_BROWSER_NAME       = unchecked((Int32)(0x80009002));
        /// <summary>
        /// This is a service-specific value, 0x80009003, not the standard Windows E_INVALIDARG
        /// (0x80070057), so a comparison against the system constant will not match it.
        /// </summary>
        public const Int32 E_INVALIDARG                 = unchecked((Int32)(0x80009003));
        public const Int32 E_INVALID_CLIENT_DETAILS     = unchecked((Int32)(0x80009004));
        public const Int32 E_INVALID_TICKET_HASH        = unchecked((Int32)(0x80009005));
        public const Int32 E_FAILED_USER_TOKEN          = unchecked((Int32)(0x80009006));
        public const Int32 E_FAIL_TO_START_LISTENING    = unchecked((Int32)(0x80009007));
        public const Int32 E_NO_USER_TOKEN              = unchecked((Int32)(0x80009008));
        public const Int32 E_NO_RS_APPS                 = unchecked((Int32)(0x80009009));
        public const Int32 E_NO_USER_SESSIONS           = unchecked((Int32)(0x8000900A));
        public const Int32 E_EXCHANGE_FAILED            = unchecked((Int32)(0x8000900B));
        public const Int32 E_FAIL_TO_RESTART_VDA        = unchecked((Int32)(0x8000900C));

    }
}
