using System;
using System.Reflection;
using Obrotro.Portica.ICA.Ioctl;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// A connection handle of the ICA driver: the authority under which stacks and channels are opened.
    /// A listener connection owns listening stacks; a client connection owns one accepted client stack
    /// and its channels.
    /// </summary>
    internal class IcaConnection : IDisposable
    {
        private IntPtr _handle;
        private readonly bool _isListener;
        private bool _isXdIcaConnection;

        private IcaConnection(IntPtr handle, bool isListener)
        {
            _handle = handle;
            _isListener = isListener;
        }

        ~IcaConnection()
        {
            Close();
        }

        // Open a new driver connection; null if the driver refuses it.
        public static IcaConnection Create(bool isListener)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IcaConnection connection = null;
            IntPtr handle;
            uint status = Pica.OpenConnection(out handle, isListener ? ConnectionType.ICA_LISTENER : ConnectionType.ICA_CONNECTION);
            if (status == 0 && handle != IntPtr.Zero)
            {
                connection = new IcaConnection(handle, isListener);
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "Pica.OpenConnection failed with status: {0}", status);
            }

            trace.Exit("Result: {0}", connection != null);
            return connection;
        }

        public bool IsListener
        {
            get { return _isListener; }
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }

        // Issue a connection-level IOCTL; on success output.Length is the number of bytes returned.
        public bool DeviceIoControl(IOCTL code, UnmanagedBuffer input, UnmanagedBuffer output)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Code: {0}", code);

            uint returned = 0;
            uint status = Pica.IOCTLConnection(_handle, (uint)code,
                input != null ? input.Address : IntPtr.Zero, input != null ? input.Length : 0,
                output != null ? output.Address : IntPtr.Zero, output != null ? output.Size : 0,
                out returned);
            if (status == 0 && output != null)
            {
                output.Length = returned;
            }
            else if (status != 0)
            {
                trace.Log(FunctionTraceLevel.Error, "Connection IOCTL {0} failed with status: {1}", code, status);
            }

            trace.Exit("Result: {0}", status == 0);
            return status == 0;
        }

        // After an ACR reconnection took over, this connection carries the console session (XenDesktop mode).
        public void SetAsXdIcaConnection()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _isXdIcaConnection = true;
            trace.Exit("XdIcaConnection: {0}", _isXdIcaConnection);
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        private void Close()
        {
            if (_handle != IntPtr.Zero)
            {
                Pica.CloseConnection(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
