using System;
using System.Linq;

using System.Reflection;

using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region DvcControllerFacade

    /// <summary>
    /// Implements DvcController specific message handling.
    /// </summary>
    internal class DvcControllerFacade : CommunicationChannelFacade<DvcControllerServerConn>
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DvcControllerFacade()
        {
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Processing for connection (must provide for config facade as not taken care of in base class)
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Exit();
        }

        /// <summary>
        /// Processes the receipt of the specified message.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (message.MessageType == (int)PorticaCommMessageType.GetClientModuleDataReq)
            {
                MsgGetClientModuleDataReq msgGetClientModuleData = message as MsgGetClientModuleDataReq;
                if (msgGetClientModuleData != null)
                {
                    int linkedId = msgGetClientModuleData.LinkedId;

                    ft.Log("Received MsgGetClientModuleDataReq with linkedId: {0}", linkedId);

                    // Get the IcaSession object and retrieve the lastClientModuleData member variable value.
                    byte[] lastClientModuleData = new byte[0];
                    using (LockedItem<IcaSession> li = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    {
                        // Return default ClientModuleData if not available (i.e. PicaRsPropertySet not received yet).
                        if ((li != null) && (li.Item != null))
                        {
                            // Retrieve last DVC client data sent by the client.
                            lastClientModuleData = li.Item.ClientModuleData;
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object (expected)");
                        }
                    }

                    // Send rsp/ack.
                    try
                    {
                        // Typically called when ICA client first exchanges DVC information with the server.
                        MsgGetClientModuleDataRsp msgGetClientModuleDataRsp = new MsgGetClientModuleDataRsp(lastClientModuleData);
                        msgGetClientModuleDataRsp.LinkedId = linkedId;
                        ft.Log("Sending MsgGetClientModuleDataRsp with linkedId: {0} data length: {1}", linkedId, msgGetClientModuleDataRsp.Data.Length);
                        connection.WriteMessage(msgGetClientModuleDataRsp);
                    }
                    catch (Exception e)
                    {
                        ft.Except(e);
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }

            ft.Exit();
        }

        #endregion
    }

    #endregion
}
