/*
 * Manages one listening endpoint on a Pica stack and runs the loop that takes incoming connections
 * from it. CreateListener opens a listener connection and a primary stack, registers a wait
 * endpoint, then queues AcceptConnectionsThreadProc on the custom thread pool. That worker waits
 * for the caller's start event, then repeatedly calls WaitForIncomingConnection. It either hands
 * each arrival to a callback or accepts it and closes it at once. When a wait fails, the optional
 * abort callback runs and the state returns to Closed. Handles and state are shared under _lock,
 * and Close, reached through disposal, releases the stack before the connection.
 */
using System;
using Obrotro.Diagnostics;
using Obrotro.Portica;
using Obrotro.Portica.Interop;
using System.Net.Sockets;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System.Reflection;
using System.Threading;
using Obrotro.ICA;

namespace Obrotro.Portica.ICA
{
    internal class IcaListener : SafeDispose
    {
        /// <summary>
        /// Closed becomes Created when CreateListener succeeds and Listening when the worker
        /// starts. It becomes Closed again when the accept loop ends.
        /// </summary>
        public enum IcaListenerState
        {
            Closed,
            Created,
            Idle,
            Listening,
        }

        object _lock = new object();
        IcaListenerState _state;
        /// <summary>
        /// Zero means not open. Every create path resets a handle to IntPtr.Zero on failure, and
        /// Close resets it after release, so CreateListener, CancelListen and Close can test it
        /// against zero.
        /// </summary>
        IntPtr _ConnectionHandle = IntPtr.Zero;
        IntPtr _StackHandle = IntPtr.Zero;

        bool _AcceptCloseConnection;
        ProcessAcceptedConnnectionDelegate _ProcessAcceptedConnnectionDelegate;
        WaitConnectionAbortDelegate _WaitConnectionAbortDelegate;
        WSCONFIGW _config;
        ICA_ENDPOINT _endpoint;
        /// <summary>
        /// Set to a fixed size in CreateListenEndpoint, then overwritten by each successful wait
        /// with the value that wait reports.
        /// </summary>
        UInt32 _endpointLength;
        ICA_STACK_ADDRESS _stackAddress;
        System.Threading.EventWaitHandle _IcaListenerStartEvent;

        //
        // Listener is valid when not CLOSED
        //
        public IcaListener()
        {
            _state = IcaListenerState.Closed;
            // The 128-byte buffer must exist before SetupStackWaitAddress writes into it and
            // before StackAddressType reads its first byte.
            _stackAddress.Address = new byte[128];
        }

        // get and set accessors for various state values.
        public IcaListenerState State
        {
            get { lock (_lock) { return _state; } }
        }

        /// <summary>
        /// Retrieve the bound stack information.
        /// </summary>
        public ICA_STACK_ADDRESS StackAddress
        {
            get { lock (_lock) { return _stackAddress; } }
        }

        /// <summary>
        /// Reads byte 0 of the address buffer as an AddressFamily. While the buffer is all zeros,
        /// as after SetupStackWaitAddress clears it, this gives 0, which is
        /// AddressFamily.Unspecified.
        /// </summary>
        public AddressFamily StackAddressType
        {
            get
            {
                lock (_lock)
                {
                    return (AddressFamily)_stackAddress.Address[0];
                }
            }
        }

        public uint StackPort
        {
            get
            {
                lock (_lock) 
                {
                    // The port comes from the config's Pd[0] entry stored by CreateListener. It is
                    // not read back from the bound stack address.
                    return _config.Pd[0].Create.PortNumber;
                }
            }
        }

        public bool CreateListener(WSCONFIGW config, ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback, System.Threading.EventWaitHandle IcaListenerStartEvent, bool AcceptCloseConnection)
        {
            // Same as the full overload but with no abort callback, so nothing is notified when
            // the accept loop ends.
            return CreateListener(config, ProcessAcceptedConnectionCallback, IcaListenerStartEvent, AcceptCloseConnection, null);
        }

        //
        // Creates a listener that is bound to a pica stack
        //
        public bool CreateListener(WSCONFIGW config, ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback, System.Threading.EventWaitHandle IcaListenerStartEvent, bool AcceptCloseConnection, WaitConnectionAbortDelegate WaitConnectionAbortCallback)
        {
            bool bReturn = false;
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The lock is held while the worker is queued. The worker's first lock in
            // AcceptConnectionsThreadProc therefore waits until this method has set Created, so
            // Listening can only follow Created.
            lock (_lock)
            {
                //
                // Create a connection for the listener.
                //
                CreateConnection();
                if (_ConnectionHandle == IntPtr.Zero)
                {
                    ft.Log("CreateConnectin failed");
                    return false;
                }

                //
                // Create a pica stack for our listener
                //
                CreateStack();
                // Only the connection exists at this point, so only it is closed before returning
                // false.
                if (_StackHandle == IntPtr.Zero)
                {
                    Pica.CloseConnection(_ConnectionHandle);
                    _ConnectionHandle = IntPtr.Zero;
                    ft.Log("CreateStack failed");
                    return false;
                }

                // These are stored before CreateListenEndpoint because that call passes _config by
                // ref to the native wait, and the worker thread reads all of them.
                _config = config;
                _ProcessAcceptedConnnectionDelegate = ProcessAcceptedConnectionCallback;
                _AcceptCloseConnection = AcceptCloseConnection;
                _IcaListenerStartEvent = IcaListenerStartEvent;
                _WaitConnectionAbortDelegate = WaitConnectionAbortCallback;

                bReturn = CreateListenEndpoint();
                if (bReturn)
                {
                    ft.Log("Listener Created");
                    _state = IcaListenerState.Created;

                    Singleton<CustomThreadPool>.Instance.QueueUserWorkItem(new WaitCallback(AcceptConnectionsThreadProc));
                }
                else
                {
                    // Teardown runs in reverse order of creation: the stack's connection, the
                    // stack, then the listener connection. Both handles end at zero, as after
                    // Close.
                    Pica.StackConnectionClose(_StackHandle);
                    Pica.CloseStack(_StackHandle);
                    _StackHandle = IntPtr.Zero;

                    Pica.CloseConnection(_ConnectionHandle);
                    _ConnectionHandle = IntPtr.Zero;

                    ft.Log(FunctionTraceLevel.Information, "Create Listener failed");
                }
            }
            ft.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        //
        // Creates an ICA Connection
        //
        void CreateConnection()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ConnectionType type = ConnectionType.ICA_LISTENER;
            // Any non-zero status discards the returned handle and leaves zero, which is the only
            // failure signal CreateListener checks.
            uint nStatus = Pica.OpenConnection(out _ConnectionHandle, type);
            if (nStatus != 0)
            {
                _ConnectionHandle = IntPtr.Zero;
                ft.Log("Status:{0:x}", nStatus);
            }
            ft.Exit();
        }

        //
        // Creates a Pica stack that listens on VC's
        //
        void CreateStack()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            STACKCLASS StackClass = STACKCLASS.PRIMARY;
            // The stack is opened on the connection just created, so CreateConnection must succeed
            // first.
            uint nStatus = Pica.OpenStack(_ConnectionHandle, StackClass, out _StackHandle);
            if (nStatus != 0)
            {
                ft.Log(FunctionTraceLevel.Information, "Status:{0}", nStatus);
                _StackHandle = IntPtr.Zero;
            }
            ft.Exit();
        }

        //
        // Creates an endpoint for the stack to wait on
        //
        bool CreateListenEndpoint()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SetupStackWaitAddress(ref _stackAddress);

            _endpoint = new ICA_ENDPOINT();
            _endpoint.RemoteAddress = new ICA_STACK_ADDRESS();
            // 128 + 4 + 4 + 4 = 140. The 128 matches the size of the address buffer allocated in
            // the constructor.
            _endpointLength = 128 + 4 + 4 + 4;

            bool bReturn = false;
            UInt32 StackStatus;
            // Config, stack address and endpoint are passed by ref, so the native call works on
            // the stored fields. Only the returned status decides success; StackStatus is
            // discarded here.
            UInt32 status = Pica.StackConnectionWait1(_StackHandle, ref _config, ref _stackAddress, ref _endpoint, _endpointLength, out StackStatus);
            if (status == 0)
            {
                bReturn = true;
            }

            ft.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        //
        // Wait for a VC connection
        //
        public bool WaitForIncomingConnection()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bReturn = false;
            UInt32 StackStatus;
            // Runs without _lock, so CancelListen and the property getters are not held up while
            // this call is pending.
            uint status = Pica.StackConnectionWait2(_StackHandle, ref _endpoint, _endpointLength, out StackStatus);
            if (status == 0)
            {
                // On success, StackStatus becomes the endpoint length. Example: if the wait
                // reports 60, the callback receives 60 and the next wait is passed 60 instead of
                // 140.
                _endpointLength = StackStatus;
                bReturn = true;
            }

            ft.Exit("bReturn={0}", bReturn);
            return bReturn;
        }

        //
        // Cancel listen/Wake-up stack
        //
        public void CancelListen()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            UInt32 BytesReturned = 0;

            lock (_lock)
            {
                if (_StackHandle != IntPtr.Zero)
                {
                    // The failure log names this control code IOCTL_ICA_STACK_CANCEL_IO. No
                    // buffers are passed, so BytesReturned is not used afterwards. The zero check
                    // runs under the lock, so this can't overlap Close releasing the handle.
                    uint status = Pica.IOCTLStack(_StackHandle, 0x8000007F,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, out BytesReturned);

                    if (status != 0)
                    {
                        ft.Log(FunctionTraceLevel.Information, "IOCTL_ICA_STACK_CANCEL_IO Status:{0}", status);
                    }
                }
            }

            ft.Exit();
        }

        //
        // Close the listener and stack
        //
        void Close()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                // Each handle is zeroed after release, so a second Close does nothing.
                if (_StackHandle != IntPtr.Zero)
                {
                    Pica.StackConnectionClose(_StackHandle);
                    Pica.CloseStack(_StackHandle);
                    _StackHandle = IntPtr.Zero;
                }

                if (_ConnectionHandle != IntPtr.Zero)
                {
                    Pica.CloseConnection(_ConnectionHandle);
                    _ConnectionHandle = IntPtr.Zero;
                }
            }

            ft.Exit();
        }

        //
        // Setup wait address for the stack
        //
        void SetupStackWaitAddress(ref ICA_STACK_ADDRESS address)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool isADAvailable = false;
            bool isLocalHostBindingReq = false;

            if (isADAvailable)
            {
                ft.Log("Attempting to obtain AD policy settings");
                WinstationAccessors pica = new WinstationAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Lock, Obrotro.GroupPolicy.Accessors.CacheSetting.GpoCacheUpdate);
                isLocalHostBindingReq = pica.LocalhostOnlyAccess;
            }

            //
            // Bind the listener on the stack to bind to all available network adapters on the system
            // during the WinStationAcceptConnection() call, we'll then bind the accepted connection to
            // the right adapter on the server.
            //
            // Also, if there's no AD connectivity, we'll to bind to all adapters here since that is the 
            // default unless the registry configuration was set manually for "LocalhostOnlyAccess"
            //
            if (isADAvailable && isLocalHostBindingReq != false)
            {
                ft.Log(FunctionTraceLevel.Trace, "Binding to local adapter only.");
                address.Address[10] = 0xFF;
                address.Address[11] = 0xFF;
                address.Address[12] = 0x7F;
                address.Address[13] = 0x00;
                address.Address[14] = 0x00;
                address.Address[15] = 0x01;
            }
            else
            {
                ft.Log(FunctionTraceLevel.Trace, "Binding to all adapters.");
                // Clears all 128 bytes, not only the ones the other branch sets, so nothing left
                // earlier in the buffer survives into the bind address.
                Array.Clear(address.Address, 0, address.Address.Length);
            }
            ft.Exit();
        }

        //
        // Wait for incoming connections and service it
        //
        void AcceptConnectionsThreadProc(object eventArg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                // Set before waiting on the start event, so State already reads Listening while
                // the worker is still blocked on that event.
                _state = IcaListenerState.Listening;
            }

            // This event is used to tell the thread when it is okay to proceed.
            //
            // Event trigger occurs after stack waiter is completed.
            // Without this event, it is possible to start responding to incoming connection before the 
            // stack waiter is completely set up.
            //
            // Therefore, the main thread shall wait for this event to allow response from time-out.
            // Upon receipt of this event from the main thread, this thread shall continue to set up the 
            // receiving end.
            _IcaListenerStartEvent.WaitOne();                

            // The start-event wait above has no timeout. If the event is never set, this loop is
            // never reached and the pool thread stays blocked.
            while (WaitForIncomingConnection() == true)
            {
                // When AcceptCloseConnection is false, each arrival goes to the callback with the
                // current endpoint and length, and the loop waits again at once.
                if (!_AcceptCloseConnection)
                {
                    _ProcessAcceptedConnnectionDelegate.Invoke(_config, _endpoint, _endpointLength);
                    continue;
                }
                
                IcaConnection connection = null;
                IcaClientStack stack = null;
                // Otherwise a new connection and client stack take the arrival.
                // ConnectionAcceptComplete runs only after ConnectionAccept succeeds, and a failed
                // step skips the remaining ones.
                connection = IcaConnection.Create(true);
                if (connection != null)
                {
                    stack = IcaClientStack.OpenStack(connection);
                    if (stack != null)
                    {
                        if(stack.ConnectionAccept(_config, _endpoint, _endpointLength))
                        {
                            stack.ConnectionAcceptComplete();
                        }
                    }
                }
                // Disposal sits outside the nested checks, so objects created before a failed step
                // are still released, the stack before the connection.
                if (stack != null)
                {
                    stack.Dispose();
                }
                if (connection != null)
                {
                    connection.Dispose();
                }
            }

            ft.Log("WaitForIncomingConnection() returned false.");

            // Runs on the worker thread after the loop and outside _lock. It receives the endpoint
            // values from the last successful wait.
            if (_WaitConnectionAbortDelegate != null)
            {
                ft.Log("Call listener abort delegate.");
                _WaitConnectionAbortDelegate(_config, _endpoint, _endpointLength);
            }

            lock (_lock)
            {
                // Only the state changes here. The stack and connection handles stay open until
                // Close runs through disposal.
                _state = IcaListenerState.Closed;       // No longer listening.
            }

            ft.Exit();
        }

        //
        // SafeDispose hooks
        //
        protected override void SafeDisposeObj(bool disposing)
        {
            // Close runs regardless of the disposing flag.
            Close();
        }
    }
}
