using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Handles interface to mouse and keyboard filters.
    /// </summary>
    class KVMControl
    {
        // Registry entry for AntiKeylogger support feature
        private const string REGISTRY_KEYNAME = @"Software\Obrotro\SupportAntikeylogger";
        private const string REGISTRY_ENTRY_NAME = @"enable";

        #region Mouse and Keyboard Filter Driver Control.

        // To re-synch with Port 
        public const string KeyboardAttachedEvent = @"Global\PicaKeyboardAttachedEvent";
        public const string MouseAttachedEvent = @"Global\PicaMouseAttachedEvent";

        public const string SAS_EVENT_NAME = @"Global\PicaSASEvent";

        // Faking global 
#       if DEBUG
        private const string MOUSE_NAME_STRING = "\\\\.\\PicaMouseFilter";
        private const string KEYBOARD_NAME_STRING = "\\\\.\\PicaKeyboardFilter";
#       else
        private const string MOUSE_NAME_STRING = "\\\\.\\PicaMouseFilter";
        private const string KEYBOARD_NAME_STRING = "\\\\.\\PicaKeyboardFilter";
#       endif

        /// <summary>
        /// IOCTL interface values defined for access to the mouse and keyboard
        /// driver.
        /// </summary>
        private enum IOCTL : uint
        {
            // Mouse filtering.
            PICA_DISABLE_MOUSE = 0x00220000 | ((MOUSE_FILTER_BASE + 0x0) << 2),
            PICA_ENABLE_MOUSE = 0x00220000 | ((MOUSE_FILTER_BASE + 0x1) << 2),

            // Keyboard Filtering.
            PICA_DISABLE_KEYBOARD = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x0) << 2),
            PICA_ENABLE_KEYBOARD = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x1) << 2),
            PICA_OPEN_EVENT = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x2) << 2),
            PICA_DISABLE_CTRL_ALT_DEL_FILTERING = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x3) << 2),
            PICA_ENABLE_CTRL_ALT_DEL_FILTERING = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x4) << 2),
            PICA_ENABLE_SUPPORT_ANTIKEYLOGGER = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x5) << 2),
            PICA_DISABLE_SUPPORT_ANTIKEYLOGGER = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x6) << 2),

            // Key Control
            PICA_KEY_FILTERS_ENABLE = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x7) << 2),
            PICA_KEY_FILTERS_DISABLE = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x8) << 2),
            PICA_KEY_FILTERS_RESET = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0x9) << 2),
            PICA_KEY_FILTER_ADD = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0xa) << 2),
            PICA_KEY_FILTER_REMOVE = 0x00220000 | ((KEYBOARD_FILTER_BASE + 0xb) << 2),
        }

        /// <summary>
        /// Windows/Linux PS/2 keyboard scan codes.
        /// </summary>
        public enum ScanCodes : ushort
        {
            Esc = 1,
        }

        // Mouse configuration constants.
        private const uint MOUSE_FILTER_BASE = 0x00000100;
        private const uint KEYBOARD_FILTER_BASE = 0x00000200;

        #endregion


        #region Public methods

        /// <summary>
        /// Default constructor.
        /// </summary>
        public KVMControl()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Singleton<ExitHandlers>.Instance.Register(KVMControlHandler);

            _mouse = new Driver("Mouse", MOUSE_NAME_STRING);
            _keyboard = new Driver("Keyboard", KEYBOARD_NAME_STRING);
            scope.Exit();
        }


        /// <summary>
        /// Test whether we could open the mouse and keyboard filter drivers.
        /// </summary>
        /// <returns>TRUE if succesful, FALSE otherwise.</returns>
        public bool Initialize()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool initSuccess = false;

            // Prepare security descriptor for the events to be created below
            SecurityIdentifier securityIdentifierLocalSystem =
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            SecurityIdentifier securityIdentifierLocalService =
                    new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

            EventWaitHandleSecurity eventSecurityDescriptor = new EventWaitHandleSecurity();

            eventSecurityDescriptor.AddAccessRule(
                    new EventWaitHandleAccessRule(securityIdentifierLocalSystem,
                        EventWaitHandleRights.FullControl, AccessControlType.Allow));

            eventSecurityDescriptor.AddAccessRule(
                    new EventWaitHandleAccessRule(securityIdentifierLocalService,
                        EventWaitHandleRights.FullControl, AccessControlType.Allow));

            // These event handles are the mechanism by which we communicate with remote users
            // so xensvc must have a handle even if not being run as system/service.
            bool alreadyExists = false;
            initSuccess = CreateEvent(ref _SASEvent, false, EventResetMode.AutoReset,
                    SAS_EVENT_NAME, eventSecurityDescriptor, out alreadyExists);
            if (initSuccess)
            {
                initSuccess = CreateEvent(ref _mouseAttachedEvent, false,
                            EventResetMode.ManualReset, MouseAttachedEvent, eventSecurityDescriptor, out alreadyExists);
                scope.Log("Mouse attach event setup, success={0}, opened existing={1}", initSuccess, !alreadyExists);
            }

            if (initSuccess)
            {
                initSuccess = CreateEvent(ref _keyboardAttachedEvent, false,
                            EventResetMode.ManualReset, KeyboardAttachedEvent, eventSecurityDescriptor, out alreadyExists);
                scope.Log("Keyboard attach event setup, success={0}, opened existing={1}", initSuccess, !alreadyExists);
            }

            if (!initSuccess)
            {
                Close();
            }

            scope.Exit("Return:{0}", initSuccess);
            return initSuccess;
        }


        /// <summary>
        /// Safe event wait handle initialization
        /// Log and return false if creation fails.
        /// </summary>
        /// <param name="handle">Address of event handle for this function to initialize.</param>
        /// <param name="bSignalled">Initial state of the event - TRUE is signalled.</param>
        /// <param name="mode">Automatic vs Manual.</param>
        /// <param name="name">Name of the event (for tracing).</param>
        /// <param name="security">Security descriptor.</param>
        /// <param name="created">Outcome.</param>
        /// <returns>True if event handle was succesffully initialized.</returns>
        private static bool CreateEvent(ref EventWaitHandle handle,
             bool bSignalled,
             EventResetMode mode,
             string name,
             EventWaitHandleSecurity security, out bool created)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                FunctionTraceLevel.Info, "Event:{0}, Rights:{1}, Mode:{2}",
                name, security.GetSecurityDescriptorSddlForm(AccessControlSections.Access),
                mode);
            bool createSuccess = false;
            created = false;

            try
            {
                handle = new EventWaitHandle(bSignalled, mode, name, out created, security);
                createSuccess = true;
            }
            catch (NotSupportedException e)
            {
                scope.Except(e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                scope.Except(e);
            }
            catch (ArgumentNullException e)
            {
                scope.Except(e);
            }
            catch (ArgumentException e)
            {
                scope.Except(e);
            }
            catch (System.IO.IOException e)
            {
                scope.Except(e);
            }
            catch (UnauthorizedAccessException e)
            {
                scope.Except(e);
            }
            catch (WaitHandleCannotBeOpenedException e)
            {
                scope.Except(e);
            }

            scope.Exit("Result={0}", createSuccess);
            return createSuccess;
        }


        /// <summary>
        /// Close open drivers.
        /// </summary>
        public void Close()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (_SASEvent != null)
            {
                _SASEvent.Close();
                _SASEvent = null;
            }


            if (_keyboard != null)
            {
                _keyboard.Dispose();
                _keyboard = null;
            }

            if (_mouse != null)
            {
                _mouse.Dispose();
                _mouse = null;
            }

            if (_mouseAttachedEvent != null)
            {
                _mouseAttachedEvent.Close();
                _mouseAttachedEvent = null;
            }

            if (_keyboardAttachedEvent != null)
            {
                _keyboardAttachedEvent.Close();
                _keyboardAttachedEvent = null;
            }

            // Remove for exit handling.
            Singleton<ExitHandlers>.Instance.Unregister(KVMControlHandler);

            scope.Exit();
        }


        /// <summary>
        /// Start of an ICA Session.
        /// </summary>
        public void SessionStart()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SetKeyboardToRemote();
            SetMouseToRemote();
            scope.Exit();
        }


        /// <summary>
        /// Query FTA registry store to determine if
        /// Anti Keylogger support is to be enabled for Remote session
        /// </summary>
        public void SupportAntikeylogger()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            scope.Log("SupportAntikeylogger enter.");
            object regValue = RegistryUtilities.GetRegValue(REGISTRY_KEYNAME, REGISTRY_ENTRY_NAME);
            if (_keyboard.Open())
            {
                if (regValue != null) //There can be case when we couldn't access the registry value
                {
                    scope.Log("Value of enable is {0} and type is {1}", (Int32)regValue, regValue.GetType().Name);
                    if ((Int32)regValue != 0)
                    {
                        scope.Log("Send enabling ioctl here");
                        DriverControl(_keyboard, IOCTL.PICA_ENABLE_SUPPORT_ANTIKEYLOGGER);
                    }
                    else
                    {
                        scope.Log("Send disabling ioctl here");
                        DriverControl(_keyboard, IOCTL.PICA_DISABLE_SUPPORT_ANTIKEYLOGGER);
                    }
                }
                else
                {
                    scope.Log("By default turn off Anti-keylogger support");
                    DriverControl(_keyboard, IOCTL.PICA_DISABLE_SUPPORT_ANTIKEYLOGGER);
                }

                _keyboard.Close();
            }
            else
            {
                scope.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }

            scope.Exit();
        }

        /// <summary>
        /// Pass keyboard events to the active user.
        /// </summary>
        public void SetKeyboardToRemote()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _keyboardAttachedEvent.Reset();

            SupportAntikeylogger();

            if (_keyboard.Open())
            {
                if (!DriverControl(_keyboard, IOCTL.PICA_OPEN_EVENT))
                {
                    scope.Log("Unable to notify keyboard filter of the available SAS event.");
                }

                DriverControl(_keyboard, IOCTL.PICA_DISABLE_KEYBOARD);
                _keyboard.Close();
            }
            else
            {
                scope.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }
            scope.Exit();
        }


        /// <summary>
        /// Pass mouse events to the active user.
        /// </summary>
        public void SetMouseToRemote()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _mouseAttachedEvent.Reset();

            if (_mouse.Open())
            {
                DriverControl(_mouse, IOCTL.PICA_DISABLE_MOUSE);
                _mouse.Close();
            }
            else
            {
                scope.Log(FunctionTraceLevel.Info, "Unable to open mouse filter!");
            }
            scope.Exit();

        }


        /// <summary>
        /// End of an ICA Session.
        /// </summary>
        public void SessionEnd()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_keyboard.Open())
            {
                if (!DriverControl(_keyboard, IOCTL.PICA_ENABLE_KEYBOARD))
                {
                    scope.Log(FunctionTraceLevel.Error, "Unable to set keyboard back to local control!");
                }
                _keyboard.Close();
            }

            if (_mouse.Open())
            {
                if (!DriverControl(_mouse, IOCTL.PICA_ENABLE_MOUSE))
                {
                    scope.Log(FunctionTraceLevel.Error, "Unable to set mouse back to local control!");
                }
                _mouse.Close();
            }
            scope.Exit();

        }


        /// <summary>
        /// Disable SAS filtering for keyboard filter.
        /// </summary>
        public void DisableSasFilteringIfKeyboardRemote()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_keyboard.Open())
            {
                DriverControl(_keyboard, IOCTL.PICA_DISABLE_CTRL_ALT_DEL_FILTERING);
                _keyboard.Close();
            }
            else
            {
                scope.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }
            scope.Exit();
        }


        /// <summary>
        /// Enable SAS filtering for keyboard filter.
        /// </summary>
        public void EnableSasFilteringIfKeyboardRemote()
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_keyboard.Open())
            {
                DriverControl(_keyboard, IOCTL.PICA_ENABLE_CTRL_ALT_DEL_FILTERING);
                _keyboard.Close();
            }
            else
            {
                scope.Log(FunctionTraceLevel.Error, "Unable to open keyboard filter!");
            }
            scope.Exit();
        }

        /// <summary>
        /// Utility function to send a filter driver control code and output
        /// a failure if required.
        /// </summary>
        /// <param name="driver">The driver to send the control.</param>
        /// <param name="code">The code to send.</param>
        /// <returns>TRUE is the IOCTL was sucessful, FALSE otherwise.</returns>
        private bool DriverControl(Driver driver, IOCTL code)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool success = false;

            if (driver != null)
            {
                scope.Log("Driver:{0} Code:{1}", driver.Name, code);
                uint BytesReturned = 0;
                success =
                    driver.DeviceIoControl((uint)code, IntPtr.Zero, 0,
                        IntPtr.Zero, 0, ref BytesReturned, IntPtr.Zero);
            }
            scope.Exit();
            return success;
        }


        /// <summary>
        /// Exit handler.  Called to retook control of the devices.
        /// </summary>
        /// <param name="exception">The exception.</param>
#       pragma warning disable 0168
        private void KVMControlHandler(System.Exception exception)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SessionEnd();
            scope.Exit();
        }
#       pragma warning restore 0168

        #endregion

        /// <summary>
        /// Enables a key filter based on make code.
        /// </summary>
        /// <param name="makeCode">The scan code to filter.</param>
        public void EnableKeyFilter(ushort makeCode)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            scope.Log("makeCode={0}", makeCode);
            if (_keyboard != null && _keyboard.Open())
            {
                // Setup buffer
                uint bytesWritten = 0;
                KeyFilterData keyData = new KeyFilterData();
                keyData.MakeCode = makeCode;
                using (UnmanagedBuffer buffer =
                    UnmanagedBuffer.AllocCopy<KeyFilterData>(keyData, MethodInfo.GetCurrentMethod()))
                {
                    _keyboard.DeviceIoControl((uint)IOCTL.PICA_KEY_FILTER_ADD,
                       buffer.Address, buffer.Size,
                       IntPtr.Zero, 0,
                       ref bytesWritten, IntPtr.Zero);
                }
                _keyboard.Close();
            }
        }


        /// <summary>
        /// Disables a key filter based on make code.
        /// </summary>
        /// <param name="makeCode">The scan code to stop filtering.</param>
        public void DisableKeyFilter(ushort makeCode)
        {
            FunctionTrace scope = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            scope.Log("makeCode={0}", makeCode);
            if (_keyboard != null && _keyboard.Open())
            {
                // Setup buffer
                uint bytesWritten = 0;
                KeyFilterData keyData = new KeyFilterData();
                keyData.MakeCode = makeCode;
                using (UnmanagedBuffer buffer =
                    UnmanagedBuffer.AllocCopy<KeyFilterData>(keyData, MethodInfo.GetCurrentMethod()))
                {
                    _keyboard.DeviceIoControl((uint)IOCTL.PICA_KEY_FILTER_REMOVE,
                       buffer.Address, buffer.Size,
                       IntPtr.Zero, 0,
                       ref bytesWritten, IntPtr.Zero);
                }
                _keyboard.Close();
            }
        }


        #region Private Members.

        private Driver _mouse;
        private Driver _keyboard;
        /// <summary>
        /// Internel Event that signals this class that SAS was detected.
        /// The SasFilter must be running to create and signal this event.
        /// </summary>
        private EventWaitHandle _SASEvent;

        private EventWaitHandle _mouseAttachedEvent;
        private EventWaitHandle _keyboardAttachedEvent;
        #endregion

        /// <summary>
        /// Structure to remove or add key filters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct KeyFilterData
        {
            public ushort MakeCode;
        }
    }
}
