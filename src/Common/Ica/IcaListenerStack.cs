using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.ICA;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// A concrete class which extends the IcaStack class to provide the listener
    /// wire.
    /// </summary>
    class IcaListenerStack : IcaStack
    {
        private const uint ListenCancelWait = 1000;

        private uint _threadId;
        private System.Threading.EventWaitHandle _event;


        /// <summary>
        /// Attempts to open a new stack instance with a new handle.
        /// </summary>
        /// <param name="connection">The authority.</param>
        /// <returns>A new atack instance.</returns>
        public static IcaListenerStack OpenStack(IcaConnection connection)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Attempt to open a stack handle.
            IcaListenerStack newStack = null;
            if (connection.IsListener)
            {
                IntPtr handle = Open(connection);
                if (handle != IntPtr.Zero)
                {
                    newStack = new IcaListenerStack(handle, connection);
                }
            }
            scope.Exit();
            return newStack;
        }

        private IcaListenerStack(IntPtr handle, IcaConnection connection)
            : base(handle, connection)
        {
            _event = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset);
            _threadId = Kernel32.GetCurrentThreadId();
        }

        /// <summary>
        /// Receive a listen request from a client.
        /// </summary>
        /// <param name="config">The winstation configuration.</param>
        /// <param name="endpoint">The address of the listening client.</param>
        /// <param name="endpointLength">The size of the buffer pointed to by endpoint.</param>
        /// <returns>True if the connection wait succeeded.</returns>
        public bool CreateListener(WSCONFIGW config, out ICA_ENDPOINT endpoint, out uint endpointLength)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ICA_STACK_ADDRESS Address = new ICA_STACK_ADDRESS();
            Address.Address = new byte[128];

            // Pass the stack a wait address.  This is the address that the stack asks
            // its clients to connect to us on.
            SetupStackWaitAddress(ref Address);

            // Receive connection
            endpoint = new ICA_ENDPOINT();
            endpoint.RemoteAddress = new ICA_STACK_ADDRESS();
            endpointLength = 140;
            bool Success = false;
            try
            {
                uint ResponseLength;
                uint Result =
                    Pica.StackConnectionWait1(Handle,
                        ref config,
                        ref Address,
                        ref endpoint,
                        endpointLength,
                        out ResponseLength
                    );
                if (Result == 0)
                {
                    Success = true;
                }
            }
            catch (Exception e)
            {
                scope.Except(e);
                throw;
            }
            scope.Exit();
            return Success;
        }


        /// <summary>
        /// Connection wait, for the listener stack
        /// </summary>
        public bool ConnectionWait(ref ICA_ENDPOINT endpoint, ref uint endpointLength)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            const uint ErrorMoreData = 234;
            _event.Reset();
            bool Success = false;
            try
            {
                uint ResponseLength;
                uint Result =
                    Pica.StackConnectionWait2(Handle,
                        ref endpoint, endpointLength, out ResponseLength);
                if (Result == ErrorMoreData)
                {
                    scope.Log(FunctionTraceLevel.Error,
                        "Buffer overflow! Gave {0} Expected {1}",
                        endpointLength, ResponseLength
                    );
                }
                if (Result != 0)
                {
                    scope.Log(FunctionTraceLevel.Error, "Status:{0}", Result);
                    base.Close(Handle);
                }
                else
                {
                    endpointLength = ResponseLength;
                    Success = true;
                }
            }
            catch (Exception e)
            {
                scope.Except(e);
                throw;
            }
            _event.Set();
            scope.Exit();
            return Success;
        }


        /// <summary>
        /// Cancel a blocking connection wait.
        /// </summary>
        public void ConnectionCancel()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            const uint IoctlIcaStackCancelIo = 0x8000007F;

            // To cancel a blocking listen with the  PICA stack we perform a canel io
            // control operation with a null buffer.
            uint BytesReturned = 0;
            uint Result =
                Pica.IOCTLStack(Handle, IoctlIcaStackCancelIo, IntPtr.Zero, 0, IntPtr.Zero, 0, out BytesReturned);

            if (Result != 0)
            {
                scope.Log(FunctionTraceLevel.Error, "IOCTL_ICA_STACK_CANCEL_IO Status:{0}", Result);
            }

            _event.WaitOne((int)ListenCancelWait, false);
            scope.Exit();
        }


        /// <summary>
        /// Close the open stack handle.
        /// </summary>
        /// <param name="handle">The handle to close.</param>
        protected override void Close(IntPtr handle)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint threadId = Kernel32.GetCurrentThreadId();
            if (threadId != _threadId)
            {
                scope.Log("Open thread:{0} Close thread:{1}", _threadId, threadId);
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
                scope.Log(st.ToString());
            }
            base.Close(handle);
            scope.Exit();
        }


        /// <summary>
        /// Sets up the stack wait address.
        /// </summary>
        /// <param name="address">The address.</param>
        private void SetupStackWaitAddress(ref ICA_STACK_ADDRESS address)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool localhostOnly = false;
            scope.Log("Attempting to obtain AD policy settings");
            WinstationAccessors accessors = new WinstationAccessors(LockSetting.Shared, CacheSetting.PreferCache);
            localhostOnly = accessors.LocalhostOnlyAccess;
            if (localhostOnly)
            {
                scope.Log(FunctionTraceLevel.Info, "Binding to local adapter only.");
                address.Address[0] = 127;
                address.Address[1] = 0;
                address.Address[2] = 0;
                address.Address[3] = 1;
            }
            else
            {
                scope.Log(FunctionTraceLevel.Info, "Binding to all adapters.");
                Array.Clear(address.Address, 0, address.Address.Length);
            }

            scope.Exit();
        }
    }
}
