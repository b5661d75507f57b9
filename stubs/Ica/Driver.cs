// Stand-in for the ICA kernel driver's devices (\\.\PicaMouseFilter, \\.\PicaKeyboardFilter,
// \\.\PicaDriveControl, \\.\PicaParallelRedirector, \\.\PicaSerialRedirector, \\.\PicaAudioRedirector)
// as CreateFile + DeviceIoControl reach them on Windows. The devices exist in this process only:
// opening a name that is not one of them fails (as CreateFile would). Each IOCTL is traced; a CDM bind or
// unbind without its IOCTL_CDM_(UN)BIND_INFO fails.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    internal class Driver : IDisposable
    {
        // The devices the ICA driver stack creates.
        private static readonly HashSet<string> _devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"\\.\PicaMouseFilter",
            @"\\.\PicaKeyboardFilter",
            @"\\.\PicaDriveControl",
            @"\\.\PicaParallelRedirector",
            @"\\.\PicaSerialRedirector",
            @"\\.\PicaAudioRedirector",
        };

        private const uint CDM_BIND = 0x8000E000;
        private const uint CDM_UNBIND = 0x8000E004;
        private const int LogonIdOffset = 8;   // IOCTL_CDM_(UN)BIND_INFO: Status, FaultParameter, LogonId

        private readonly string _name;
        private readonly string _devicePath;
        private bool _open;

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
            if (!_open && !_devices.Contains(_devicePath))
            {
                Trace.WriteLine(string.Format("Driver {0}: device {1} not found", _name, _devicePath), "Driver");
                return false;
            }
            _open = true;
            return true;
        }

        public void Close()
        {
            _open = false;
        }

        public bool DeviceIoControl(uint code, IntPtr input, uint inputLength, IntPtr output, uint outputLength, ref uint bytesReturned, IntPtr overlapped)
        {
            bytesReturned = 0;
            if (!_open)
            {
                return false;
            }

            if ((code == CDM_BIND || code == CDM_UNBIND) && (input == IntPtr.Zero || inputLength < LogonIdOffset + 4))
            {
                return false;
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
