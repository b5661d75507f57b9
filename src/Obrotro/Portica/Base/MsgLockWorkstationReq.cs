namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: lock the workstation.
    /// </summary>
    public class MsgLockWorkstationReq : Message
    {
        public MsgLockWorkstationReq(bool synchronous)
            : base(PFCMSG.PFCMSG_COM_LOCKWORKSTATION_REQ)
        {
            Synchronous = synchronous;
        }

        public bool Synchronous { get; set; }
    }
}
