using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Endpoint of an incoming connection as the stack returns it from a connection wait
    /// (ICA_ENDPOINT_LENGTH = 140 bytes): the remote address and the transport's endpoint id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_ENDPOINT
    {
        public ICA_STACK_ADDRESS RemoteAddress;
        public UInt32 EndpointId;
        public UInt32 Flags;
        public UInt32 Reserved;

        // Parse the remote address; false if the transport gave none.
        public bool ToIPAddress(out IPAddress address)
        {
            address = null;
            byte[] raw = RemoteAddress.Address;
            if (raw == null)
            {
                return false;
            }

            if (raw[0] == (byte)AddressFamily.InterNetwork)
            {
                byte[] bytes = new byte[4];
                Array.Copy(raw, 4, bytes, 0, 4);
                address = new IPAddress(bytes);
            }
            else if (raw[0] == (byte)AddressFamily.InterNetworkV6)
            {
                byte[] bytes = new byte[16];
                Array.Copy(raw, 4, bytes, 0, 16);
                address = new IPAddress(bytes);
            }

            return address != null;
        }
    }
}
