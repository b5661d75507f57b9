/*
 * Wraps one primary stack handle opened under a connection and drives it with driver calls.
 * OpenStack opens the handle, ConnectionAccept and ConnectionAcceptComplete take over an incoming
 * connection, and the other methods query or push data through stack IOCTLs. Every query and set
 * method goes through the four-argument DeviceIoControl. That method passes input.Length bytes in,
 * offers output.Size bytes of room and records the returned byte count in output.Length. The query
 * methods then check that length against a minimum before parsing, so a short reply yields false.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA.Ioctl;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// The protocol stack of one client connection: accepts the connection handed over by a listener,
    /// then answers the session's queries (client data, credentials, layout) and carries its settings
    /// to the client through stack IOCTLs.
    /// </summary>
    internal class IcaClientStack : IcaStack
    {
        /// <summary>
        /// Number of monitor entries the layout query buffer has room for, after its 4-byte count.
        /// </summary>
        private const int MaxMonitors = 16;

        /// <summary>
        /// Private, so instances come only from OpenStack, which constructs one only when Open
        /// returned a nonzero handle.
        /// </summary>
        private IcaClientStack(IntPtr handle, IcaConnection connection)
            : base(handle, connection)
        {
        }

        // Open a client stack on connection; null on failure.
        public static IcaClientStack OpenStack(IcaConnection connection)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IcaClientStack stack = null;
            // Open returns IntPtr.Zero when the connection is null, its handle is closed or the
            // driver refuses the stack, and that leaves stack null.
            IntPtr handle = Open(connection);
            if (handle != IntPtr.Zero)
            {
                stack = new IcaClientStack(handle, connection);
            }

            trace.Exit("Result: {0}", stack != null);
            return stack;
        }

        // Take over the incoming connection named by endpoint (as returned by the listener's connection wait).
        public bool ConnectionAccept(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // config and endpoint are by-value parameters, so ref hands the driver this method's
            // copies and anything the driver writes into them is not seen by the caller.
            uint status = Pica.StackConnectionAccept(Handle, ref config, ref endpoint, endpointLength);
            if (status != 0)
            {
                trace.Log(FunctionTraceLevel.Error, "Pica.StackConnectionAccept failed with status: {0}", status);
            }

            trace.Exit("Result: {0}", status == 0);
            return status == 0;
        }

        // Complete the accept: the stack starts talking to the client.
        public bool ConnectionAcceptComplete()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            uint status = Pica.StackConnectionAcceptComplete(Handle);
            if (status != 0)
            {
                trace.Log(FunctionTraceLevel.Error, "Pica.StackConnectionAcceptComplete failed with status: {0}", status);
            }

            trace.Exit("Result: {0}", status == 0);
            return status == 0;
        }

        // Issue a stack IOCTL; true on success (output.Length is then the number of bytes returned).
        public bool DeviceIoControl(IOCTL code, UnmanagedBuffer input, UnmanagedBuffer output)
        {
            // The byte count is discarded here; a caller that needs the size a short buffer lacked
            // must use the four-argument overload.
            uint returned;
            return DeviceIoControl(code, input, output, out returned) == 0;
        }

        // Issue a stack IOCTL; returns the driver status (0, or ERROR_MORE_DATA with the size needed in returned).
        public uint DeviceIoControl(IOCTL code, UnmanagedBuffer input, UnmanagedBuffer output, out uint returned)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Code: {0}", code);

            returned = 0;
            // Input is sized by its Length (bytes filled) but output by its Size (capacity), so
            // callers must set input.Length first; a null buffer becomes a zero pointer and a zero
            // length.
            uint status = Pica.IOCTLStack(Handle, (uint)code,
                input != null ? input.Address : IntPtr.Zero, input != null ? input.Length : 0,
                output != null ? output.Address : IntPtr.Zero, output != null ? output.Size : 0,
                out returned);
            if (output != null)
            {
                // Length is reset to 0 on any failure, so a caller that checks only Length still
                // sees no data; returned keeps whatever the driver reported.
                output.Length = status == 0 ? returned : 0;
            }
            if (status != 0)
            {
                trace.Log(FunctionTraceLevel.Verbose, "Stack IOCTL {0} returned status: {1}", code, status);
            }

            trace.Exit("Status: {0} Returned: {1}", status, returned);
            return status;
        }

        // The client's configuration (name, address, display, keyboard, versions...).
        public bool GetClientData(ref PICADDAPI_CONFIG config)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool success = false;
            using (UnmanagedBuffer output = UnmanagedBuffer.Alloc(config, MethodBase.GetCurrentMethod()))
            {
                // A reply shorter than a whole PICADDAPI_CONFIG counts as failure, and config then
                // stays as the caller passed it.
                if (DeviceIoControl(IOCTL.ICA_STACK_QUERY_CLIENT, null, output) && output.Length >= (uint)Marshal.SizeOf(typeof(PICADDAPI_CONFIG)))
                {
                    success = output.ToStructure(0, ref config);
                }
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // The WAN optimizer (WANScaler) settings negotiated for this connection, if one is in the path.
        public bool GetWanScalerConfig(ref WANSCALER_QUERY_OPTIMIZED_OUTBUF wanScalerConfig)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool success = false;
            using (UnmanagedBuffer output = UnmanagedBuffer.Alloc(wanScalerConfig, MethodBase.GetCurrentMethod()))
            {
                // Unlike the client query, this accepts any nonzero reply length before parsing.
                if (DeviceIoControl(IOCTL.ICA_STACK_QUERY_WANSCALER_CONFIG, null, output) && output.Length > 0)
                {
                    success = output.ToStructure(0, ref wanScalerConfig);
                }
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // The client's monitor layout (count and rectangles).
        public bool GetClientMonitorLayout(ref ICA_TW_MONITOR_LAYOUT_INFO layout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool success = false;
            // Room for a 4-byte count followed by MaxMonitors monitor entries.
            uint size = (uint)(sizeof(UInt32) + MaxMonitors * Marshal.SizeOf(typeof(ICA_TW_MONITOR_INFO)));
            using (UnmanagedBuffer output = new UnmanagedBuffer(size, MethodBase.GetCurrentMethod()))
            {
                // At least the count must come back, and FromPtr is given output.Length so it
                // parses only what the driver returned.
                if (DeviceIoControl(IOCTL.ICA_STACK_QUERY_MONITOR_LAYOUT, null, output) && output.Length >= sizeof(UInt32))
                {
                    layout = ICA_TW_MONITOR_LAYOUT_INFO.FromPtr(output.Address, output.Length);
                    // A parsed layout whose Size is 0 still counts as failure even though the
                    // IOCTL succeeded.
                    success = layout.Size != 0;
                }
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // The logon credentials the client sent (possibly empty); true when the stack answered.
        public bool GetCredentials(out ClientCredentials credentials, PICADDAPI_CONFIG clientConfig)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            credentials = null;
            bool success = false;
            int headerSize = Marshal.SizeOf(typeof(PICADDAPI_CREDENTIALS));
            // Header plus room for PASSWORD_LENGTH UTF-16 characters and a terminator at two bytes
            // each; for example, a PASSWORD_LENGTH of 8 gives the header plus 18 bytes.
            uint size = (uint)(headerSize + (ICA_CONST.PASSWORD_LENGTH + 1) * 2);
            using (UnmanagedBuffer output = new UnmanagedBuffer(size, MethodBase.GetCurrentMethod()))
            {
                // Set before the query, because this buffer will hold the password bytes.
                output.SecureZeroMem = true;
                if (DeviceIoControl(IOCTL.ICA_STACK_QUERY_CREDENTIALS, null, output) && output.Length >= (uint)headerSize)
                {
                    PICADDAPI_CREDENTIALS raw = new PICADDAPI_CREDENTIALS();
                    output.ToStructure(0, ref raw);

                    credentials = new ClientCredentials();
                    credentials.UserName = raw.UserName;
                    credentials.DomainName = raw.Domain;
                    credentials.Ticket = raw.Ticket;
                    credentials.TicketType = raw.TicketType;
                    // The credential type comes from the clientConfig argument, not from the
                    // credentials reply.
                    credentials.CredentialsType = clientConfig.IsSmartCard ? "SmartCard" : "Password";
                    // PasswordSize is in bytes and is halved to a character count, so 20 bytes
                    // give 10 characters. This runs inside the using block, while the output
                    // buffer is still allocated.
                    if (raw.PasswordData != IntPtr.Zero && raw.PasswordSize > 0)
                    {
                        credentials.SetAndEncryptPassword(raw.PasswordData, (int)(raw.PasswordSize / 2));
                    }
                    // True whenever the header came back, even with an empty user name or no
                    // password.
                    success = true;

                    trace.Log(FunctionTraceLevel.Debug, "User: {0} Domain: {1} Password: {2}", credentials.UserName, credentials.DomainName, credentials.IsPassValid() ? "set" : "none");
                }
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // Send a named (7 characters) client data item to the client.
        public bool SetClientData(string name, string value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose, "Name: {0}", name);

            // The array holds VC_NAME_LENGTH + 1 chars and starts zero-filled, so a shorter name
            // is padded with zeros and a longer one is cut to VC_NAME_LENGTH characters. Its last
            // char is never written and stays a terminator; name must not be null.
            char[] fixedName = new char[ICA_CONST.VC_NAME_LENGTH + 1];
            name.CopyTo(0, fixedName, 0, Math.Min(name.Length, ICA_CONST.VC_NAME_LENGTH));
            byte[] nameBytes = Encoding.Unicode.GetBytes(fixedName);
            // A null value is sent as an empty string, and the appended "\0" gives the terminator,
            // so "abc" becomes 8 bytes.
            byte[] valueBytes = Encoding.Unicode.GetBytes((value ?? string.Empty) + "\0");

            bool success;
            // The input holds the fixed-size UTF-16 name block followed directly by the terminated
            // UTF-16 value.
            using (UnmanagedBuffer input = new UnmanagedBuffer((uint)(nameBytes.Length + valueBytes.Length), MethodBase.GetCurrentMethod()))
            {
                Marshal.Copy(nameBytes, 0, input.Address, nameBytes.Length);
                Marshal.Copy(valueBytes, 0, IntPtr.Add(input.Address, nameBytes.Length), valueBytes.Length);
                // DeviceIoControl sends input.Length bytes, so Length is set to the whole buffer
                // for all of it to be passed.
                input.Length = input.Size;
                success = DeviceIoControl(IOCTL.ICA_STACK_SET_CLIENT_DATA, input, null);
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // Tell the client which server and service it is connected to.
        public bool SetDiagnosticInfo()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string info = string.Format("Server={0};OS={1};Service={2}", Environment.MachineName, Environment.OSVersion.VersionString,
                Assembly.GetExecutingAssembly().GetName().Version);
            byte[] bytes = Encoding.Unicode.GetBytes(info + "\0");

            bool success;
            using (UnmanagedBuffer input = new UnmanagedBuffer((uint)bytes.Length, MethodBase.GetCurrentMethod()))
            {
                Marshal.Copy(bytes, 0, input.Address, bytes.Length);
                input.Length = input.Size;
                success = DeviceIoControl(IOCTL.ICA_STACK_SET_DIAGNOSTIC_INFO, input, null);
            }

            trace.Exit("Result: {0}", success);
            return success;
        }

        // Stop the stack's graphics (display remoting ends).
        public bool DisableGraphics()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Passes neither an input nor an output buffer, so the result depends only on the
            // driver status.
            bool success = DeviceIoControl(IOCTL.ICA_STACK_DISABLE_GRAPHICS, null, null);
            trace.Exit("Result: {0}", success);
            return success;
        }
    }
}
