namespace Obrotro.Portica
{
    using System;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.Runtime.InteropServices;
    using System.Reflection;

    using Obrotro.Portica.EventLog;
    using Obrotro.Portica.Interop;
    using Obrotro.Portica.ICA;
    using Obrotro.Utils.Diagnostics;
    using Obrotro.Utils.Kernel32;

    internal class DisplayManager
    {
        private int _sessionId; // session id of the connection
        readonly object _instanceLock = new object();
        private bool _alreadyDisposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionId">session id of the connection</param>
        public DisplayManager(int sessionId):base()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionId = sessionId;
            functionTrace.Exit();
        }

        ~DisplayManager()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // Take self off the finalization queue
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    // stop the Interop layer
                    Stop();
                }
            }

            _alreadyDisposed = true;
        }

        public bool AlreadyDisposed
        {
            get
            {
                return _alreadyDisposed;
            }
        }
        
        /// <summary>
        /// Router interface
        /// </summary>
        public void Start()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Exit();
        }

        public void Stop()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            GfxMgr.Close(_sessionId);
            functionTrace.Exit();
        }

        /// <summary>
        /// Connect the display driver back to the console session
        /// </summary>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool SwitchDisplayToLocal()
        {
            return SwitchDisplayToLocal(true);
        }

        /// <summary>
        /// Enable SAS desktop for Auto-logon scenario where we have switched Display away the Console but the user hasn't logged on yet.
        /// In that scenario, we still want to be able to support the SAS desktop on the Console and it's usually the display driver that would
        /// trigger the SAS desktop display in rendering.
        /// </summary>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool EnableSasDesktop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Construct the ICA_SAS_DESKTOP structure to enable(or disable) SAS desktop
            ICA_SAS_DESKTOP sasDesktop = new ICA_SAS_DESKTOP();
            sasDesktop.Cmd = SasDesktopCmd.EnableSasDesktop;
            UInt32 desktopSize = sizeof(Int32);
            IntPtr sasDesktopPtr = Marshal.AllocHGlobal((Int32)desktopSize);
            Marshal.WriteInt32(sasDesktopPtr, (Int32)sasDesktop.Cmd);   // only Cmd data is sent to WddmDisplay so need to write this only.
            bool fOk = GfxMgr.DisplaySasDesktop(_sessionId, sasDesktopPtr, desktopSize);

            trace.Exit();
            return fOk;
        }

        /// <summary>
        /// Disable SAS desktop. We are typically call this when we are trying to terminate the ICA connection prior to Autologon.
        /// Some 3rd party vendors in people's domain may trigger SAS desktop incorrectly during which case WddmDisplay might
        /// not get a signal to disconnect the ICA session via TSWD.
        /// </summary>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool DisableSasDesktop()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Construct the ICA_SAS_DESKTOP structure to enable(or disable) SAS desktop
            ICA_SAS_DESKTOP sasDesktop = new ICA_SAS_DESKTOP();
            sasDesktop.Cmd = SasDesktopCmd.DisableSasDesktop;
            UInt32 desktopSize = sizeof(Int32);
            IntPtr sasDesktopPtr = Marshal.AllocHGlobal((Int32)desktopSize);
            Marshal.WriteInt32(sasDesktopPtr, (Int32)sasDesktop.Cmd);   // only Cmd data is sent to WddmDisplay so need to write this only.
            bool fOk = GfxMgr.DisplaySasDesktop(_sessionId, sasDesktopPtr, desktopSize);

            trace.Exit();
            return fOk;
        }

        /// <summary>
        /// Connect the display driver back to the console session
        /// </summary>
        /// <param name="restoreConsole">restore the console bitmap</param>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool SwitchDisplayToLocal(bool restoreConsole)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = GfxMgr.Disconnect(_sessionId, restoreConsole);

            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Redraw an entire session
        /// </summary>
        /// <param name="msg">redraw screen message from remote system</param>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool RedrawScreen(ICA_REDRAW_SCREEN msg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            IntPtr marshalMsg = Marshal.AllocHGlobal((int)msg.Size);
            msg.ToPtr(marshalMsg);

            bool result = GfxMgr.Connect(_sessionId, marshalMsg, msg.Size);

            Marshal.FreeHGlobal(marshalMsg);

            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// notify logon
        /// </summary>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool NotifyLogon()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = GfxMgr.NotifyLogon(_sessionId);

            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Send a redraw extended bitmap cache rect
        /// </summary>
        /// <param name="data">extended bitmap rect to send</param>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool RedrawExtendedRectangle(UnmanagedBuffer data)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // need to redraw the extended bitmap rectangle
            bool result = GfxMgr.RedrawRect(_sessionId, data.Address, data.Size);

            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Forward a display ioctl message to the mode driver
        /// </summary>
        /// <param name="data">message to forward</param>
        /// <returns>TRUE/FALSE result of operation</returns>
        public bool FowardDisplayIoctl(UnmanagedBuffer data)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = GfxMgr.ClientCmd(_sessionId, data.Address, data.Size);

            functionTrace.Exit();
            return result;
        }
    }
}
