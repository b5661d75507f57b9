/*
 * Answers configuration read requests that arrive over a connection, one response message per
 * valid request. ReceiveMessage is the entry point: it logs and drops client identity messages and
 * hands every other message to ProcessReceiveMessage. ProcessReceiveMessage switches on the
 * numeric message type, casts the message to the matching request class, asks the PicaConfig
 * singleton for the value under the request's Name, and writes a response back on the same
 * connection. Each response carries a return code, the value and the request's LinkedId.
 * Session-based members throw NotSupportedException and the registration hooks do nothing, so the
 * facade keeps no state of its own between messages.
 */
using System;
using System.Linq;
using System.Threading;

using System.Reflection;

using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    #region ConfigFacade

    /// <summary>
    /// Implements config specific message handling.
    /// </summary>
    internal class ConfigFacade : CommunicationChannelFacade<ConfigServerConn>
    {
        #region Constructors

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ConfigFacade()
        {
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Not supported for config facade (no session dependency)
        /// </summary>
        public override bool IsRegistered(int sessionId)
        {
            // Throws for any session id, including ones that were never seen. The facade has no
            // session registry, so base-class paths that query or wait on a session's registration
            // cannot be used with it.
            throw new NotSupportedException("IsRegistered is not supported for ConfigFacade");
        }

        /// <summary>
        /// Not supported for config facade (no session dependency)
        /// </summary>
        public override WaitHandle GetRegisteredWaitHandle(int sessionId)
        {
            // Throws for every session id; no wait handle exists to signal a session's
            // registration here.
            throw new NotSupportedException("GetRegisteredWaitHandle is not supported for ConfigFacade");
        }

        /// <summary>
        /// Not supported for config facade (no session dependency)
        /// </summary>
        public override WaitHandle GetUnregisteredWaitHandle(int sessionId)
        {
            // Throws for every session id, like the registered wait handle above, because no
            // session's unregistration is tracked.
            throw new NotSupportedException("GetUnregisteredWaitHandle is not supported for ConfigFacade");
        }

        /// <summary>
        /// Processing for connection (must provide for config facade as not taken care of in base class)
        /// </summary>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            // Only traces entry and exit. Registering a connection leaves no state in this facade,
            // and the sessionId argument is ignored.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Exit();
        }

        /// <summary>
        /// Processes the receipt of the specified message.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            // Called from ReceiveMessage for every message type other than ClientIdentity, so
            // unknown types also arrive here and are handled by the default branch below.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // This function is in the context of the IPC to the RuntimeService.
            int messageType = message.MessageType;
            // Read once and copied onto every response, so the requester can pair each reply with
            // the request that caused it. A reply without it would not correlate with the request.
            int linkedId = message.LinkedId;

            // Logs the type number and LinkedId before dispatch, so even messages that get no
            // reply leave a trace entry.
            ft.Log("Received {0} with messageType: {1} linkedId: {2}", typeof(Message).FullName, messageType, linkedId);

            // Process the receipt of the specified message.
            bool invalidMessageTypeDetected = false;
            // Every case has the same shape. It type-checks with `as`, calls one PicaConfig
            // getter, turns a COMException into retCode, and sends a MsgConfigGetRsp with the
            // value. A matching type number on the wrong runtime class is flagged and gets no
            // reply. An unknown number is logged and also gets no reply.
            switch (message.MessageType)
            {
                #region ConfigGetValueSize

                // Reply value is the size reported for the named entry, sent as an int.
                case (int)PorticaCommMessageType.ConfigGetValueSizeReq:
                    // `as` gives null instead of throwing when the object is not
                    // MsgConfigGetReq<ValueSizeReq>, which sends control to the invalid-type
                    // branch rather than the lookup.
                    MsgConfigGetReq<ValueSizeReq> configGetValueSizeReq = message as MsgConfigGetReq<ValueSizeReq>;
                    if (configGetValueSizeReq != null)
                    {
                        // 0 signals success to the requester. Only a COMException overwrites it,
                        // with that exception's ErrorCode.
                        int retCode = 0;
                        // Starts at 0, which is the value sent back if the lookup fails without
                        // writing to it.
                        uint valueSize = 0;
                        try
                        {
                            // Only COMException is caught around the lookup. Any other exception
                            // type thrown here leaves ProcessReceiveMessage before a response is
                            // written.
                            Singleton<PicaConfig>.Instance.GetValueSize(configGetValueSizeReq.Name, out valueSize);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            // The failure is not rethrown. The response below is still sent,
                            // carrying the HRESULT as retCode next to whatever value the variable
                            // holds, normally the initial 0.
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // valueSize is a uint cast to int. In an unchecked context, sizes
                            // above int.MaxValue wrap, e.g. 3000000000 is sent as -1294967296.
                            MsgConfigGetRsp<ValueSizeRsp, int> configGetValueSizeRsp = new MsgConfigGetRsp<ValueSizeRsp, int>(retCode, (int)valueSize);
                            // Copies the request's LinkedId onto the reply so the requester can
                            // match them.
                            configGetValueSizeRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetValueSizeRsp with linkedId: {0}", linkedId);
                            // Any send failure is caught just below and only traced, so the method
                            // carries on and the requester receives no reply for this LinkedId.
                            connection.WriteMessage(configGetValueSizeRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        // The type number claimed this request, but the runtime object is a
                        // different class. The error is logged once after the switch, and no reply
                        // is written.
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfigGetValueType

                // Same shape as the value-size case, but the reply carries the type code reported
                // for the named entry.
                case (int)PorticaCommMessageType.ConfigGetValueTypeReq:
                    MsgConfigGetReq<ValueTypeReq> configGetValueTypeReq = message as MsgConfigGetReq<ValueTypeReq>;
                    if (configGetValueTypeReq != null)
                    {
                        int retCode = 0;
                        // Stays 0 on a lookup failure that does not write to it, and is sent with
                        // the error code.
                        uint valueType = 0;
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetValueType(configGetValueTypeReq.Name, out valueType);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // uint to int cast, so codes above int.MaxValue would wrap to negative
                            // in an unchecked context.
                            MsgConfigGetRsp<ValueTypeRsp, int> configGetValueTypeRsp = new MsgConfigGetRsp<ValueTypeRsp, int>(retCode, (int)valueType);
                            configGetValueTypeRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetValueTypeRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetValueTypeRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfiGetBoolValue

                // Boolean lookup, answered through the same int-valued response class as the
                // numeric cases.
                case (int)PorticaCommMessageType.ConfigGetBoolValueReq:
                    MsgConfigGetReq<BoolValueReq> configGetBoolValueReq = message as MsgConfigGetReq<BoolValueReq>;
                    if (configGetBoolValueReq != null)
                    {
                        int retCode = 0;
                        // false is reported as 0 when the lookup fails before setting it.
                        bool boolVal = false;
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetBoolValue(configGetBoolValueReq.Name, out boolVal);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // The response has no bool payload, so true is encoded as 1 and false
                            // as 0.
                            MsgConfigGetRsp<BoolValueRsp, int> configGetBoolValueRsp = new MsgConfigGetRsp<BoolValueRsp, int>(retCode, (boolVal ? 1 : 0));
                            configGetBoolValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetBoolValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetBoolValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfigGetNumberValue

                // 32-bit number lookup, sent back through the int-valued response.
                case (int)PorticaCommMessageType.ConfigGetNumberValueReq:
                    MsgConfigGetReq<NumberValueReq> configGetNumberValueReq = message as MsgConfigGetReq<NumberValueReq>;
                    if (configGetNumberValueReq != null)
                    {
                        int retCode = 0;
                        // Defaults to 0 when the lookup fails without assigning it.
                        uint numberValue = 0;
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetNumberValue(configGetNumberValueReq.Name, out numberValue);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // numberValue is uint. In an unchecked context, 4294967295 would be
                            // sent as -1, so the receiver must reinterpret the bits to recover the
                            // unsigned value.
                            MsgConfigGetRsp<NumberValueRsp, int> configGetNumberValueRsp = new MsgConfigGetRsp<NumberValueRsp, int>(retCode, (int)numberValue);
                            configGetNumberValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetNumberValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetNumberValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfiGetStringValue

                // String lookup; the reply uses the string-valued response class instead of int.
                case (int)PorticaCommMessageType.ConfigGetStringValueReq:
                    MsgConfigGetReq<StringValueReq> configGetStringValueReq = message as MsgConfigGetReq<StringValueReq>;
                    if (configGetStringValueReq != null)
                    {
                        int retCode = 0;
                        // Initialized to an empty string, so a failed lookup that never assigns it
                        // sends an empty string rather than null.
                        string stringValue = "";
                        try
                        {
                            // The out argument is written by the getter on success; the catch
                            // below keeps the initial value otherwise.
                            Singleton<PicaConfig>.Instance.GetStringValue(configGetStringValueReq.Name, out stringValue);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // The string goes into the response unchanged; no conversion is
                            // applied here.
                            MsgConfigGetRsp<StringValueRsp, string> configGetStringValueRsp = new MsgConfigGetRsp<StringValueRsp, string>(retCode, stringValue);
                            configGetStringValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetStringValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetStringValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfiGetMultiStringValue

                // Multi-string lookup. The result comes back as one string, and this code does not
                // split or rejoin it.
                case (int)PorticaCommMessageType.ConfigGetMultiStringValueReq:
                    MsgConfigGetReq<MultiStringValueReq> configGetMultiStringValueReq = message as MsgConfigGetReq<MultiStringValueReq>;
                    if (configGetMultiStringValueReq != null)
                    {
                        int retCode = 0;
                        // Empty-string default, so a failed lookup still produces a non-null
                        // payload.
                        string multiStringValue = "";
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetMultiStringValue(configGetMultiStringValueReq.Name, out multiStringValue);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // Sent through the same string-valued response shape as the plain
                            // string case.
                            MsgConfigGetRsp<MultiStringValueRsp, string> configGetMultiStringValueRsp = new MsgConfigGetRsp<MultiStringValueRsp, string>(retCode, multiStringValue);
                            configGetMultiStringValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetMultiStringValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetMultiStringValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfiGetChildNames

                // Lists the children of the named entry. The getter returns them as a single
                // string, which is forwarded unchanged.
                case (int)PorticaCommMessageType.ConfigGetChildNamesReq:
                    MsgConfigGetReq<ChildNamesReq> configGetChildNamesReq = message as MsgConfigGetReq<ChildNamesReq>;
                    if (configGetChildNamesReq != null)
                    {
                        int retCode = 0;
                        // Empty string is what the requester gets when the lookup fails without
                        // assigning it.
                        string childNames = "";
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetChildNames(configGetChildNamesReq.Name, out childNames);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            MsgConfigGetRsp<ChildNamesRsp, string> configGetChildNamesRsp = new MsgConfigGetRsp<ChildNamesRsp, string>(retCode, childNames);
                            configGetChildNamesRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetChildNamesRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetChildNamesRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfigBinaryValue

                // Binary lookup. It is the only case that passes its buffer by ref instead of out.
                case (int)PorticaCommMessageType.ConfigGetBinaryValueReq:
                    MsgConfigGetReq<BinaryValueReq> configGetBinaryValueReq = message as MsgConfigGetReq<BinaryValueReq>;
                    if (configGetBinaryValueReq != null)
                    {
                        int retCode = 0;
                        // A zero-length array rather than null, so a failed lookup still sends a
                        // non-null byte array.
                        byte[] binaryValue = new byte[0];
                        try
                        {
                            // Passed by ref, so the getter receives the existing empty array and
                            // may replace it with the value's bytes.
                            Singleton<PicaConfig>.Instance.GetBinaryValue(configGetBinaryValueReq.Name, ref binaryValue);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // The array reference is handed to the response as returned by the
                            // getter.
                            MsgConfigGetRsp<BinaryValueRsp, byte[]> configGetBinaryValueRsp = new MsgConfigGetRsp<BinaryValueRsp, byte[]>(retCode, binaryValue);
                            configGetBinaryValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetBinaryValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetBinaryValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region ConfigPolicyState

                // Policy state of the named entry, returned as a uint and sent as an int.
                case (int)PorticaCommMessageType.ConfigGetPolicyStateReq:
                    MsgConfigGetReq<PolicyStateReq> configGetPolicyStateReq = message as MsgConfigGetReq<PolicyStateReq>;
                    if (configGetPolicyStateReq != null)
                    {
                        int retCode = 0;
                        // 0 is what is sent if the lookup fails without writing to it.
                        uint policyState = 0;
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetPolicyState(configGetPolicyStateReq.Name, out policyState);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // Same uint to int cast as the numeric cases, with wraparound above
                            // int.MaxValue in an unchecked context.
                            MsgConfigGetRsp<PolicyStateRsp, int> configGetPolicyStateRsp = new MsgConfigGetRsp<PolicyStateRsp, int>(retCode, (int)policyState);
                            configGetPolicyStateRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetPolicyStateRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetPolicyStateRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                #region DynamicNumber64Value

                // 64-bit lookup. It is the only case whose response payload is a long.
                case (int)PorticaCommMessageType.ConfigGetDynamicNumber64ValueReq:
                    MsgConfigGetReq<DynamicNumber64ValueReq> configGetDynamicNumber64ValueReq = message as MsgConfigGetReq<DynamicNumber64ValueReq>;
                    if (configGetDynamicNumber64ValueReq != null)
                    {
                        int retCode = 0;
                        // Starts at 0, which is sent alongside a non-success retCode on failure
                        // unless the getter wrote first.
                        ulong dynamicNumber64Value = 0;
                        try
                        {
                            Singleton<PicaConfig>.Instance.GetDynamicNumber64Value(configGetDynamicNumber64ValueReq.Name, out dynamicNumber64Value);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            retCode = ce.ErrorCode;
                            ft.Log(FunctionTraceLevel.Verbose, ce.ToString());
                        }

                        // Send rsp/ack.
                        try
                        {
                            // ulong to long cast. In an unchecked context, 18446744073709551615
                            // becomes -1, and anything above long.MaxValue arrives negative.
                            MsgConfigGetRsp<DynamicNumber64ValueRsp, long> configGetDynamicNumber64ValueRsp = new MsgConfigGetRsp<DynamicNumber64ValueRsp, long>(retCode, (long)dynamicNumber64Value);
                            configGetDynamicNumber64ValueRsp.LinkedId = linkedId;
                            ft.Log("Sending MsgConfigGetDynamicNumber64ValueRsp with linkedId: {0}", linkedId);
                            connection.WriteMessage(configGetDynamicNumber64ValueRsp);
                        }
                        catch (Exception e)
                        {
                            ft.Except(e);
                        }
                    }
                    else
                    {
                        invalidMessageTypeDetected = true;
                    }
                    break;

                #endregion
                // Type numbers not listed above get no response at all, so a requester waiting on
                // that LinkedId is never answered by this method.
                default:
                    ft.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
                    break;
            }

            // Check for invalid message type for the received message.
            if (invalidMessageTypeDetected == true)
            {
                // Reports the type number together with the actual runtime class, which shows
                // which class the sender produced for that number.
                ft.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
            }

            ft.Exit();
        }

        /// <summary>
        /// Not supported for config facade (no session dependency)
        /// </summary>
        public override void SendMessage(int sessionId, Message message)
        {
            // Outbound messages cannot be addressed by session here. Replies go only through
            // connection.WriteMessage inside ProcessReceiveMessage.
            throw new NotSupportedException("SendMessage is not supported for ConfigFacade");
        }

        #endregion

        #region Message Handlers

        /// <summary>
        /// Process the receipt of a message received from the PICA proxy DLL.
        /// </summary>
        public override void ReceiveMessage(ConfigServerConn connection, Message message)
        {
            // Entry point for messages on a config connection; it splits identity messages from
            // config requests.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Using either message type, process the receipt of the specified message.
            if (message.MessageType == (int)PorticaCommMessageType.ClientIdentity)
            {
                // The identity message is only read for logging; its session id is not stored or
                // used.
                MsgClientIdentity msgClientIdentity = message as MsgClientIdentity;
                int sessionId = msgClientIdentity.SessionId;

                // No reply is sent and nothing is registered for the session.
                ft.Log("Received MsgClientIdentity with sessionId: {0} => nothing to do for ConfigFacade", sessionId);
            }
            else
            {
                // Every other type number, known or not, goes to the switch in
                // ProcessReceiveMessage, which decides whether a reply is written.
                ProcessReceiveMessage(connection, message);
            }

            ft.Exit();
        }

        /// <summary>
        /// Process the receipt of a notification that the PICA proxy has been registered (IPC connection established).
        /// </summary>
        public override void Register(ConfigServerConn connection)
        {
        }

        /// <summary>
        /// Process the receipt of a notification that the PICA proxy has been unregistered (IPC connection terminated).
        /// </summary>
        public override void Unregister(ConfigServerConn connection)
        {
        }

        #endregion
    }

    #endregion
}
