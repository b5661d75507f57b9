/*
 * Declares a COM interface that acts on the stack. Through it, sessions can be logged off,
 * disconnected or sent messages by Guid key, connection setup can be prepared and cancelled,
 * capabilities and RDS CAL data can be queried, and a restart can be requested. IStackControl2
 * repeats every IStackControl member and appends PrepareForConnection2, which also returns UDP
 * port details through an out parameter. IP_ADDRESS_TYPE and PROTOCOL_TYPE repeat the names and
 * values of the enums in Obrotro.StackControlCallback but are separate types, so values pass
 * between the two namespaces only by cast.
 */
using System.Runtime.InteropServices;

namespace Obrotro.StackControlService
{
    /// <summary>
    /// Values are implicit: 0, 1 and 2. default(HDX_OVER_UDP) is USE_TCP, so an unset HdxOverUdp
    /// field reads as USE_TCP.
    /// </summary>
    public enum HDX_OVER_UDP
    {
        USE_TCP,
        USE_UDP,
        UDP_WITH_FALLBACK_TO_TCP
    }

    public enum IP_ADDRESS_TYPE
    {
        IP_ADDRESS_TYPE_IPV4 = 0,
        IP_ADDRESS_TYPE_IPV6 = 1,
        IP_ADDRESS_TYPE_FQDN = 2
    }

    [Guid("BEE5F9CD-A777-47C7-BA5A-CDD82FFEC4D8")]
    [ComImport]
    public interface IStackControl
    {
        void LogoffUser(
            [In] System.Guid SessionKey);

        void Disconnect(
            [In] System.Guid SessionKey);

        string[] EnumerateSessionKeys();

        uint SendMessageToSession(
            [In] System.Guid SessionKey,
            [In][MarshalAs(UnmanagedType.BStr)] string MessageTitle,
            [In][MarshalAs(UnmanagedType.BStr)] string MessageText,
            [In] uint Style,
            [In] uint Timeout);

        uint GetUserToken(
            [In] System.Guid SessionKey,
            [In] uint SrcProcessId);

        ProtocolIPPortDetails PrepareForConnection(
            [In] PROTOCOL_TYPE Protocol,
            [In] System.Guid SessionKey,
            [In] int IsReconnect,
            [In] uint Timeout,
            [In][MarshalAs(UnmanagedType.BStr)] string ClientIpAddress,
            [In] IP_ADDRESS_TYPE ClientIpAddressType);

        void SetStackFeatures(
            [In] uint StackFeatures,
            [In] uint HashCrypMethod);

        /// <summary>
        /// Returns nothing directly; all four results come back through out parameters, with
        /// StackVersion marshaled as a BSTR.
        /// </summary>
        void QueryStackCapabilities(
            out uint SupportedProtocols,
            [MarshalAs(UnmanagedType.BStr)]out string StackVersion,
            out uint StackCapabilities,
            out uint StackMaxCredSecAlg);

        byte[] QueryRdsCal(
            [In] int RdsCalId);

        void CancelPrepareForConnection(
            [In] System.Guid SessionKey);

        void RestartVda();

        int[] QueryRdsCalIds();

        void MarkRdsCalsReplicated(
            [In] int[] RdsCalIds);
    }

    [Guid("18DC5601-584D-4D33-BCF6-89718C0D2712")]
    [ComImport]
    public interface IStackControl2 : IStackControl
    {
        /// <summary>
        /// Base members are redeclared with new so that this interface's vtable repeats
        /// IStackControl's slots in the same order before PrepareForConnection2. Dropping or
        /// reordering them would shift the added method onto the wrong slot.
        /// </summary>
        new void LogoffUser(
            [In] System.Guid SessionKey);

        new void Disconnect(
            [In] System.Guid SessionKey);

        new string[] EnumerateSessionKeys();

        new uint SendMessageToSession(
            [In] System.Guid SessionKey,
            [In][MarshalAs(UnmanagedType.BStr)] string MessageTitle,
            [In][MarshalAs(UnmanagedType.BStr)] string MessageText,
            [In] uint Style,
            [In] uint Timeout);

        new uint GetUserToken(
            [In] System.Guid SessionKey,
            [In] uint SrcProcessId);

        new ProtocolIPPortDetails PrepareForConnection(
            [In] PROTOCOL_TYPE Protocol,
            [In] System.Guid SessionKey,
            [In] int IsReconnect,
            [In] uint Timeout,
            [In][MarshalAs(UnmanagedType.BStr)] string ClientIpAddress,
            [In] IP_ADDRESS_TYPE ClientIpAddressType);

        new void SetStackFeatures(
            [In] uint StackFeatures,
            [In] uint HashCrypMethod);

        new void QueryStackCapabilities(
            out uint SupportedProtocols,
            [MarshalAs(UnmanagedType.BStr)]out string StackVersion,
            out uint StackCapabilities,
            out uint StackMaxCredSecAlg);

        new byte[] QueryRdsCal(
            [In] int RdsCalId);

        new void CancelPrepareForConnection(
            [In] System.Guid SessionKey);

        new void RestartVda();

        new int[] QueryRdsCalIds();

        new void MarkRdsCalsReplicated(
            [In] int[] RdsCalIds);

        /// <summary>
        /// Takes the same inputs as PrepareForConnection. The TCP-side ports come back as the
        /// return value, and the UDP ports, together with the HdxOverUdp mode, come back in
        /// UdpDetails.
        /// </summary>
        ProtocolIPPortDetails PrepareForConnection2(
            [In] PROTOCOL_TYPE Protocol,
            [In] System.Guid SessionKey,
            [In] int IsReconnect,
            [In] uint Timeout,
            [In][MarshalAs(UnmanagedType.BStr)] string ClientIpAddress,
            [In] IP_ADDRESS_TYPE ClientIpAddressType,
            out ProtocolUdpPortDetails UdpDetails);
    }

    public enum PROTOCOL_TYPE
    {
        PROTOCOL_TYPE_CONSOLE = 0,
        PROTOCOL_TYPE_ICA = 1,
        PROTOCOL_TYPE_RDP = 2
    }

    [Guid("096C0011-6B50-405B-86B6-7337E506FB24")]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ProtocolIPPortDetails
    {
        public uint IcaRdpPort;
        public uint CgpPort;
        public uint SslPort;
        public uint Html5Port;
        /// <summary>
        /// Reserved1 and Reserved2 hold their 4-byte positions so that IpAddress and IpAddressType
        /// keep their offsets after them.
        /// </summary>
        public uint Reserved1;
        public uint Reserved2;
        [MarshalAs(UnmanagedType.BStr)]
        public string IpAddress;
        public IP_ADDRESS_TYPE IpAddressType;
    }

    [Guid("B5E2E178-B15D-4D4D-8070-373509ABB6CE")]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ProtocolUdpPortDetails
    {
        public uint UdpIcaPort;
        public uint UdpCgpPort;
        public uint UdpDtlsPort;
        public uint UdpHtml5Port;
        public uint Reserved1;
        public uint Reserved2;
        public HDX_OVER_UDP HdxOverUdp;
    }
}
