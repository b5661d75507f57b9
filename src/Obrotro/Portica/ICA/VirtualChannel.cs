using System;
using System.Reflection;
using System.Threading;
using Obrotro.Portica.ICA.Ioctl;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// A channel of an ICA connection (command, keyboard, ... or a named virtual channel).
    /// Reads are overlapped: QueueRead posts a read, Event is signalled when it completes,
    /// and OnReadComplete hands the data to the read handler and re-posts while the handler wants more.
    /// </summary>
    internal class VirtualChannel : IDisposable
    {
        public delegate bool ReadHandler(UnmanagedBuffer data);

        private const uint ERROR_IO_PENDING = 997;

        private readonly CHANNELCLASS _channelClass;
        private readonly string _name;
        private readonly ReadHandler _handler;
        private UnmanagedBuffer _buffer;
        private readonly EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.AutoReset);
        private IntPtr _handle = IntPtr.Zero;

        public VirtualChannel(CHANNELCLASS channelClass, ReadHandler handler, uint bufferSize)
        {
            _channelClass = channelClass;
            _handler = handler;
            _buffer = new UnmanagedBuffer(bufferSize, MethodBase.GetCurrentMethod());
        }

        public VirtualChannel(string name, ReadHandler handler, uint bufferSize)
            : this(CHANNELCLASS.VIRTUAL, handler, bufferSize)
        {
            _name = name;
        }

        // Signalled when a queued read has completed.
        public EventWaitHandle Event
        {
            get { return _event; }
        }

        // Open the channel on connection.
        public bool Open(IcaConnection connection)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Class: {0} Name: '{1}'", _channelClass, _name);

            uint status = 1;
            if (connection != null && connection.Handle != IntPtr.Zero)
            {
                status = Pica.OpenChannel(connection.Handle, _channelClass, _name, out _handle);
                if (status != 0)
                {
                    _handle = IntPtr.Zero;
                    trace.Log(FunctionTraceLevel.Error, "Pica.OpenChannel failed with status: {0}", status);
                }
            }

            trace.Exit("Result: {0}", status == 0);
            return status == 0;
        }

        // Post a read into the channel buffer; Event is signalled when data has arrived.
        public void QueueRead()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            if (_handle != IntPtr.Zero)
            {
                uint status = Pica.ReadChannel(_handle, _buffer.Address, _buffer.Size, _event);
                if (status != 0 && status != ERROR_IO_PENDING)
                {
                    trace.Log(FunctionTraceLevel.Error, "Channel read failed with status: {0}", status);
                }
            }

            trace.Exit();
        }

        // Collect the completed read, give it to the handler and post the next read if the handler asks for it.
        public void OnReadComplete()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            uint bytesRead = 0;
            uint status = (_handle != IntPtr.Zero) ? Pica.ChannelReadResult(_handle, out bytesRead) : 6;
            if (status == 0)
            {
                _buffer.Length = bytesRead;
                bool more = (_handler == null) || _handler(_buffer);
                if (more)
                {
                    QueueRead();
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Error, "Channel read completed with status: {0}", status);
            }

            trace.Exit();
        }

        // Issue a channel IOCTL; on success output.Length is the number of bytes returned.
        public bool DeviceIoControl(IOCTL code, UnmanagedBuffer input = null, UnmanagedBuffer output = null)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Code: {0}", code);

            uint returned = 0;
            uint status = 6;
            if (_handle != IntPtr.Zero)
            {
                status = Pica.IOCTLChannel(_handle, (uint)code,
                    input != null ? input.Address : IntPtr.Zero, input != null ? input.Length : 0,
                    output != null ? output.Address : IntPtr.Zero, output != null ? output.Size : 0,
                    out returned);
            }
            if (status == 0 && output != null)
            {
                output.Length = returned;
            }

            trace.Exit("Status: {0}", status);
            return status == 0;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Pica.CloseChannel(_handle);
                _handle = IntPtr.Zero;
            }
            if (_buffer != null)
            {
                _buffer.Dispose();
                _buffer = null;
            }
            _event.Close();
        }
    }
}
