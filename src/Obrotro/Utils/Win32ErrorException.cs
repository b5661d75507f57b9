using System;

namespace Obrotro.Utils
{
    /// <summary>
    /// A Win32 call failed. Its callers pass the error code (GetLastError) with the message.
    /// </summary>
    [Serializable]
    public class Win32ErrorException : Exception
    {
        public Win32ErrorException(int win32Error, string message)
            : base(message)
        {
        }
    }
}
