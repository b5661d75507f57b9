/*
 * Wraps a native graphics-manager library so session code can call it without handling load
 * failures itself. Each public method opens a FunctionTrace and calls one gfxmgr.dll export with
 * the session id and, for most calls, an unmanaged settings block. It logs any exception instead
 * of rethrowing it, closes the trace and returns the native result. A caught exception, including
 * DllNotFoundException when the library is absent, leaves the result at false. So a false return
 * can't tell a native refusal from a load or call failure, and Close, which returns nothing,
 * reports failures only in the trace log.
 */
using System;
using System.Reflection;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    static class GfxMgr
    {
        /// <summary>
        /// MarshalAs I1 reads the native return as a one-byte boolean. Without it, the marshaler
        /// would expect a four-byte Win32 BOOL.
        /// </summary>
        [DllImport("gfxmgr.dll", EntryPoint = "Connect", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrConnect(
                            int SessionId,
                            IntPtr settings,
                            uint settingsSize);

        /// <summary>
        /// restoreConsole has no MarshalAs, so it is passed with the default four-byte BOOL layout,
        /// while the return value is read as one byte.
        /// </summary>
        [DllImport("gfxmgr.dll", EntryPoint = "Disconnect", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrDisconnect(
                            int SessionId,
                            bool restoreConsole);

        /// <summary>
        /// ClientCmd, RedrawRect and DisplaySasDesktop have the same shape as Connect: a pointer to
        /// a settings block and its size. Both values pass through to native code unchecked,
        /// including IntPtr.Zero or a size that doesn't match the block.
        /// </summary>
        [DllImport("gfxmgr.dll", EntryPoint = "ClientCmd", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrClientCmd(
                            int SessionId,
                            IntPtr settings,
                            uint settingsSize);

        [DllImport("gfxmgr.dll", EntryPoint = "RedrawRect", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrRedrawRect(
                            int SessionId,
                            IntPtr settings,
                            uint settingsSize);


        [DllImport("gfxmgr.dll", EntryPoint = "Close", CharSet = CharSet.Unicode)]
        public static extern void GfxMgrClose(
                            int SessionId);

        [DllImport("gfxmgr.dll", EntryPoint = "DisplaySasDesktop", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrDisplaySasDesktop(
                            int SessionId,
                            IntPtr settings,
                            uint settingsSize);

        [DllImport("gfxmgr.dll", EntryPoint = "NotifyLogon", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GfxMgrNotifyLogon(
                            int SessionId);



        /// <summary>
        /// Example: if gfxmgr.dll is missing, the first call throws DllNotFoundException. The
        /// exception is logged at Information level with its message, Connect returns false and the
        /// caller carries on.
        /// </summary>
        public static bool Connect(int SessionId, IntPtr pSettings, uint settingsSize)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Starts at false, so the method returns false whenever the native call throws before
            // bResult is assigned.
            bool bResult = false;
            try
            {
                bResult = GfxMgrConnect(SessionId, pSettings, settingsSize);
            }
            catch (System.DllNotFoundException ex)
            {
                // DllNotFoundException derives from System.Exception, so this catch must stay
                // above the general one. In the reverse order the compiler rejects the later,
                // unreachable clause.
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                // finally closes the trace on every path, including one where a log call inside a
                // catch throws.
                ft.Exit();
            }

            return bResult;
        }

        public static bool Disconnect(int SessionId, bool restoreConsole)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bResult = false;
            try
            {
                bResult = GfxMgrDisconnect(SessionId, restoreConsole);
            }
            catch (System.DllNotFoundException)
            {
                // This is the only wrapper whose DllNotFoundException log leaves out the exception
                // message.
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found");
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                ft.Exit();
            }

            return bResult;
        }

        public static bool ClientCmd(int SessionId, IntPtr pSettings, uint settingsSize)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = false;

            try
            {
                bResult = GfxMgrClientCmd(SessionId, pSettings, settingsSize);
            }
            catch (System.DllNotFoundException ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                ft.Exit();
            }

            return bResult;
        }

        public static bool RedrawRect(int SessionId, IntPtr pSettings, uint settingsSize)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = false;

            try
            {
                bResult = GfxMgrRedrawRect(SessionId, pSettings, settingsSize);
            }
            catch (System.DllNotFoundException ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                ft.Exit();
            }

            return bResult;
        }

        /// <summary>
        /// Close has no result to return, so a caller can't learn from it whether the native call
        /// ran.
        /// </summary>
        public static void Close(int SessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                GfxMgrClose(SessionId);
            }
            catch (System.DllNotFoundException ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                ft.Exit();
            }
        }

        public static bool DisplaySasDesktop(int SessionId, IntPtr pSettings, uint settingsSize)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = false;

            try
            {
                bResult = GfxMgrDisplaySasDesktop(SessionId, pSettings, settingsSize);
            }
            catch (System.DllNotFoundException ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }

            ft.Exit();
            return bResult;
        }

        public static bool NotifyLogon(int SessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bResult = false;

            try
            {
                // NotifyLogon passes only the session id, with no settings block.
                bResult = GfxMgrNotifyLogon(SessionId);
            }
            catch (System.DllNotFoundException ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll not found: {0}", ex.Message);
            }
            catch (System.Exception ex)
            {
                ft.Log(FunctionTraceLevel.Information, "gfxmgr.dll could not be loaded by the CLR. Encountered exception: {0}", ex.Message);
            }
            finally
            {
                ft.Exit();
            }

            return bResult;
        }
    }
}
