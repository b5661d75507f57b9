namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the tick count of the session's last input.
    /// </summary>
    public class MsgGetLastInputInfoRsp : Message
    {
        public MsgGetLastInputInfoRsp()
            : base(PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_RSP)
        {
        }

        public uint LastInputTime { get; set; }
    }
}
