using System;

namespace Obrotro.Utils
{
    /// <summary>
    /// A Win32 call failed: carries the error code (GetLastError) together with the message.
    /// </summary>
    [Serializable]
    public class Win32ErrorException : Exception
    {
        private readonly int _win32Error;

        public Win32ErrorException(int win32Error, string message)
            : base(message)
        {
            _win32Error = win32Error;
        }

        /// <summary>The Win32 error code of the failed call.</summary>
        public int Win32Error
        {
            get { return _win32Error; }
        }
    }
}
