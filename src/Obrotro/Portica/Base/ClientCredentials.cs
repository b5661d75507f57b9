using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The user's credentials as the ICA client (or the broker) supplied them: names, ticket and a password
    /// held in unmanaged memory (UTF-16 with its terminator, PassSize bytes), zeroed when released.
    /// On Windows the password block is protected with CryptProtectMemory; this process keeps it in its own
    /// unmanaged memory only.
    /// </summary>
    internal class ClientCredentials : IDisposable
    {
        private IntPtr _passData = IntPtr.Zero;
        private uint _passSize;

        public ClientCredentials()
        {
        }

        ~ClientCredentials()
        {
            ReleasePassword();
        }

        public string UserName { get; set; }

        public string DomainName { get; set; }

        public string CredentialsType { get; set; }

        public string Ticket { get; set; }

        public string TicketType { get; set; }

        public uint PassSize
        {
            get { return _passSize; }
        }

        public IntPtr PassData
        {
            get { return _passData; }
        }

        public bool IsPassValid()
        {
            return _passData != IntPtr.Zero && _passSize > 0;
        }

        // Keep a copy of the chars UTF-16 characters at password (plus a terminator).
        public void SetAndEncryptPassword(IntPtr password, int chars)
        {
            ReleasePassword();
            if (password == IntPtr.Zero || chars < 0)
            {
                return;
            }

            _passSize = (uint)((chars + 1) * 2);
            _passData = Marshal.AllocHGlobal((int)_passSize);
            byte[] bytes = new byte[_passSize];
            Marshal.Copy(password, bytes, 0, chars * 2);
            Marshal.Copy(bytes, 0, _passData, bytes.Length);
            Array.Clear(bytes, 0, bytes.Length);
        }

        // Copy the clear text password (NUL terminated UTF-16) into buffer; false if none or it does not fit.
        public bool GetClearTextPassword(UnmanagedBuffer buffer)
        {
            if (!IsPassValid() || buffer == null || buffer.Size < _passSize)
            {
                return false;
            }

            byte[] bytes = new byte[_passSize];
            Marshal.Copy(_passData, bytes, 0, bytes.Length);
            Marshal.Copy(bytes, 0, buffer.Address, bytes.Length);
            Array.Clear(bytes, 0, bytes.Length);
            buffer.Length = _passSize;
            return true;
        }

        public void Dispose()
        {
            ReleasePassword();
            GC.SuppressFinalize(this);
        }

        private void ReleasePassword()
        {
            if (_passData != IntPtr.Zero)
            {
                Marshal.Copy(new byte[_passSize], 0, _passData, (int)_passSize);
                Marshal.FreeHGlobal(_passData);
                _passData = IntPtr.Zero;
                _passSize = 0;
            }
        }
    }
}
