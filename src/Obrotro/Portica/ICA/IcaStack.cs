/*
 * Holds a stack handle and the connection it was opened under. Derived types call Open to get a
 * primary stack from the driver and hand the result to the constructor. Dispose or the finalizer
 * closes the handle and zeroes it, so a second Dispose closes nothing.
 */
using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Base of the ICA protocol stacks: a stack handle opened under an IcaConnection.
    /// </summary>
    internal abstract class IcaStack : IDisposable
    {
        private IntPtr _handle;
        private readonly IcaConnection _connection;

        protected IcaStack(IntPtr handle, IcaConnection connection)
        {
            _handle = handle;
            _connection = connection;
        }

        ~IcaStack()
        {
            // The finalizer calls Pica.CloseStack directly rather than the virtual Close, so an
            // override does not run during finalization.
            if (_handle != IntPtr.Zero)
            {
                Pica.CloseStack(_handle);
                _handle = IntPtr.Zero;
            }
        }

        // Open a primary stack under connection; IntPtr.Zero on failure.
        protected static IntPtr Open(IcaConnection connection)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IntPtr handle = IntPtr.Zero;
            if (connection != null && connection.Handle != IntPtr.Zero)
            {
                uint status = Pica.OpenStack(connection.Handle, STACKCLASS.PRIMARY, out handle);
                if (status != 0)
                {
                    trace.Log(FunctionTraceLevel.Error, "Pica.OpenStack failed with status: {0}", status);
                    handle = IntPtr.Zero;
                }
            }

            trace.Exit();
            return handle;
        }

        protected IntPtr Handle
        {
            get { return _handle; }
        }

        protected IcaConnection Connection
        {
            get { return _connection; }
        }

        // Close the stack handle (once).
        protected virtual void Close(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                Pica.CloseStack(handle);
                // A handle other than this stack's own is closed but leaves _handle untouched.
                if (handle == _handle)
                {
                    _handle = IntPtr.Zero;
                }
            }
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                // Goes through the virtual Close so that a derived override takes part in
                // disposal.
                Close(_handle);
            }
            GC.SuppressFinalize(this);
        }
    }
}
