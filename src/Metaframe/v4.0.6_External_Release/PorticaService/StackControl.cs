/*
 * Exposes broker-agent operations to COM clients through the IStackControl2 interface; each method
 * hands its arguments unchanged to the process-wide Singleton<BrokerAgentFacade> and returns its
 * result. The class keeps no state, so all COM instances reach the same facade object. Any
 * exception the facade raises propagates to the COM caller as a failed HRESULT through standard
 * interop. The PorticaInstaller in PorticaCOM.cs registers the class factory under this type's
 * Guid.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Obrotro.Portica.ComServer;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;

using Obrotro.Portica;
using Obrotro.StackControlService;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM clients see only
    /// IStackControl2 and must call through it; COM activation finds the class by the ProgId and
    /// Guid.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("XenDesktop.StackControl")]
    [Guid("05A0A115-392E-431E-A64B-59F268B7AE49")]
    [ComVisible(true), CLSCompliant(false)]

    public class StackControl : IStackControl2
    {                       
        /// <summary>
        /// Session keys cross COM as a GUID struct and reach the facade as System.Guid.
        /// </summary>
        public void CancelPrepareForConnection(
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.CancelPrepareForConnection(SessionKey);
        }

        public void Disconnect(
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.Disconnect(SessionKey);
        }

        /// <summary>
        /// Session keys come back here as strings, even though the other methods take them as Guid.
        /// </summary>
        public string[] EnumerateSessionKeys()
        {
            return Singleton<BrokerAgentFacade>.Instance.EnumerateSessionKeys();
        }

        /// <summary>
        /// The facade's uint result is returned unchanged; what the number denotes is decided by
        /// the facade.
        /// </summary>
        public UInt32 GetUserToken(
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey, 
            UInt32 SrcProcessId)
        {
            return Singleton<BrokerAgentFacade>.Instance.GetUserToken(SessionKey, SrcProcessId);
        }

        public void LogoffUser(
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey)
        {
            Singleton<BrokerAgentFacade>.Instance.LogoffUser(SessionKey);
        }

        /// <summary>
        /// IsReconnect arrives from COM as an int rather than a bool and is not converted before
        /// the facade sees it; ClientIpAddress arrives as a BSTR.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection(
            PROTOCOL_TYPE Protocol, 
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey, 
            int IsReconnect, 
            UInt32 Timeout, 
            [MarshalAs(UnmanagedType.BStr)] 
            String ClientIpAddress, 
            IP_ADDRESS_TYPE ClientIpAddressType)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType);
        }

        /// <summary>
        /// Takes the same inputs as PrepareForConnection plus an out parameter that the facade
        /// fills with UDP port details, alongside the returned IP and port details.
        /// </summary>
        public ProtocolIPPortDetails PrepareForConnection2(
            PROTOCOL_TYPE Protocol, 
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey, 
            int IsReconnect, 
            UInt32 Timeout, 
            [MarshalAs(UnmanagedType.BStr)] 
            String ClientIpAddress, 
            IP_ADDRESS_TYPE ClientIpAddressType,
            out  ProtocolUdpPortDetails udpPortDetails)
        {
            return Singleton<BrokerAgentFacade>.Instance.PrepareForConnection2(Protocol, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails);
        }

        public byte[] QueryRdsCal(Int32 rdsCalId)
        {
            return Singleton<BrokerAgentFacade>.Instance.QueryRdsCal(rdsCalId);
        }

        public int[] QueryRdsCalIds()
        {
            return Singleton<BrokerAgentFacade>.Instance.QueryRdsCalIds();
        }

        public void MarkRdsCalsReplicated(int[] rdsCalIds)
        {
            Singleton<BrokerAgentFacade>.Instance.MarkRdsCalsReplicated(rdsCalIds);
        }

        /// <summary>
        /// The facade fills all four outputs; StackVersion is marshalled back to the caller as a
        /// BSTR.
        /// </summary>
        public void QueryStackCapabilities(
            out UInt32 SupportedProtocols, 
            [MarshalAs(UnmanagedType.BStr)] 
            out String StackVersion, 
            out UInt32 StackCapabilities,
            out UInt32 StackMaxCredSecAlg)
        {
            Singleton<BrokerAgentFacade>.Instance.QueryStackCapabilities(out SupportedProtocols, out StackVersion, out StackCapabilities, out StackMaxCredSecAlg);
        }

        /// <summary>
        /// Title and text are marshalled as BSTRs, while Style and Timeout pass through as raw uint
        /// values.
        /// </summary>
        public uint SendMessageToSession(
            [MarshalAs(UnmanagedType.Struct)] 
            Guid SessionKey, 
            [MarshalAs(UnmanagedType.BStr)]
            String MessageTitle, 
            [MarshalAs(UnmanagedType.BStr)]
            String MessageText, 
            UInt32 Style, 
            UInt32 Timeout)
        {
            return Singleton<BrokerAgentFacade>.Instance.SendMessageToSession(SessionKey, MessageTitle, MessageText, Style, Timeout);
        }

        public void SetStackFeatures(
            UInt32 StackFeatures,
            UInt32 HashCrypMethod)
        {
            Singleton<BrokerAgentFacade>.Instance.SetStackFeatures(StackFeatures, HashCrypMethod);
        }

        /// <summary>
        /// Takes no arguments and returns nothing; whatever the restart involves happens inside the
        /// facade.
        /// </summary>
        public void RestartVda()
        {
           Singleton<BrokerAgentFacade>.Instance.RestartVda();
        }
    }
}
