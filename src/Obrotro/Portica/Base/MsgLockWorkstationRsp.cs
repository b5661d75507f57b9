namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the workstation is locked.
    /// </summary>
    public class MsgLockWorkstationRsp : Message
    {
        public MsgLockWorkstationRsp()
            : base(PFCMSG.PFCMSG_COM_LOCKWORKSTATION_RSP)
        {
        }
    }
}
