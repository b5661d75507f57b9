/*
 * Holds a socket address in a fixed sequential layout: a 16-bit family, a 16-bit port and a
 * 16-byte address buffer. The constructor packs an IPAddress into it, and the IPAddress property
 * reads back the 4 or 16 leading bytes that the family selects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Socket address as the ICA stack reports it (family, port, IPv4 or IPv6 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CTX_SOCKADDR
    {
        /// <summary>
        /// Field order and sizes set the layout: 2 + 2 + 16 = 20 bytes.
        /// </summary>
        private ushort _family;
        private ushort _port;
        private fixed byte _address[16];

        public CTX_SOCKADDR(IPAddress address, int port)
        {
            _family = (ushort)address.AddressFamily;
            // The port is stored without a byte-order change, and values above 65535 wrap, so
            // 70000 becomes 4464.
            _port = (ushort)port;
            byte[] bytes = address.GetAddressBytes();
            fixed (byte* p = _address)
            {
                // Copying stops at 16 bytes, and an IPv4 address fills only the first 4.
                for (int i = 0; i < bytes.Length && i < 16; i++)
                {
                    p[i] = bytes[i];
                }
            }
        }

        public AddressFamily AddressFamily
        {
            get { return (AddressFamily)_family; }
        }

        public int Port
        {
            get { return _port; }
        }

        // The address, or null when the stack reported none.
        public IPAddress IPAddress
        {
            get
            {
                int length;
                if (AddressFamily == AddressFamily.InterNetwork)
                {
                    length = 4;
                }
                else if (AddressFamily == AddressFamily.InterNetworkV6)
                {
                    length = 16;
                }
                else
                {
                    return null;
                }

                byte[] bytes = new byte[length];
                fixed (byte* p = _address)
                {
                    for (int i = 0; i < length; i++)
                    {
                        bytes[i] = p[i];
                    }
                }
                // A 16-byte address is rebuilt with scope id 0, so any scope id the caller's
                // address had is not kept.
                return new IPAddress(bytes);
            }
        }
    }
}
