// Stand-in for the ICA kernel driver's devices (\\.\PicaMouseFilter, \\.\PicaKeyboardFilter,
// \\.\PicaDriveControl, \\.\PicaParallelRedirector, \\.\PicaSerialRedirector, \\.\PicaAudioRedirector)
// as CreateFile + DeviceIoControl reach them on Windows. The devices exist in this process only:
// opening a name that is not one of them fails (as CreateFile would), and each IOCTL updates the device's
// state (input routed to the remote client or not, CDM sessions bound) instead of a kernel driver.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    internal class Driver : IDisposable
    {
        // The devices the ICA driver stack creates, and their state.
        private static readonly Dictionary<string, DeviceState> _devices = new Dictionary<string, DeviceState>(StringComparer.OrdinalIgnoreCase)
        {
            { @"\\.\PicaMouseFilter", new DeviceState() },
            { @"\\.\PicaKeyboardFilter", new DeviceState() },
            { @"\\.\PicaDriveControl", new DeviceState() },
            { @"\\.\PicaParallelRedirector", new DeviceState() },
            { @"\\.\PicaSerialRedirector", new DeviceState() },
            { @"\\.\PicaAudioRedirector", new DeviceState() },
        };

        private const uint CDM_BIND = 0x8000E000;
        private const uint CDM_UNBIND = 0x8000E004;
        private const uint CDM_START = 0x8000E058;
        private const uint CDM_STOP = 0x8000E05C;
        private const int LogonIdOffset = 8;   // IOCTL_CDM_(UN)BIND_INFO: Status, FaultParameter, LogonId

        private readonly string _name;
        private readonly string _devicePath;
        private DeviceState _open;

        internal class DeviceState
        {
            public uint LastCode;
            public bool Started;
            public readonly HashSet<uint> BoundSessions = new HashSet<uint>();
            public readonly List<uint> Codes = new List<uint>();
        }

        public Driver(string name, string devicePath)
        {
            _name = name;
            _devicePath = devicePath;
        }

        public string Name
        {
            get { return _name; }
        }

        public bool Open()
        {
            lock (_devices)
            {
                if (_open == null && !_devices.TryGetValue(_devicePath, out _open))
                {
                    Trace.WriteLine(string.Format("Driver {0}: device {1} not found", _name, _devicePath), "Driver");
                    return false;
                }
                return true;
            }
        }

        public void Close()
        {
            _open = null;
        }

        public bool DeviceIoControl(uint code, IntPtr input, uint inputLength, IntPtr output, uint outputLength, ref uint bytesReturned, IntPtr overlapped)
        {
            bytesReturned = 0;
            DeviceState state = _open;
            if (state == null)
            {
                return false;
            }

            lock (_devices)
            {
                state.LastCode = code;
                state.Codes.Add(code);
                switch (code)
                {
                    case CDM_START:
                        state.Started = true;
                        break;
                    case CDM_STOP:
                        state.Started = false;
                        break;
                    case CDM_BIND:
                    case CDM_UNBIND:
                        if (input == IntPtr.Zero || inputLength < LogonIdOffset + 4)
                        {
                            return false;
                        }
                        uint logonId = (uint)Marshal.ReadInt32(input, LogonIdOffset);
                        if (code == CDM_BIND)
                        {
                            state.BoundSessions.Add(logonId);
                        }
                        else
                        {
                            state.BoundSessions.Remove(logonId);
                        }
                        break;
                }
            }

            Trace.WriteLine(string.Format("Driver {0}: IOCTL 0x{1:X8} ({2} bytes in)", _name, code, inputLength), "Driver");
            return true;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
