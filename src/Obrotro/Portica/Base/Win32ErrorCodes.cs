/*
 * Declares a Win32 error code constant for shared use.
 */
namespace Obrotro.Portica.Base
{
    public static class Win32ErrorCodes
    {
        /// <summary>
        /// 234 is the Win32 code a call returns when more data is available than its buffer could
        /// hold.
        /// </summary>
        public const int ERROR_MORE_DATA = 234;
    }
}
