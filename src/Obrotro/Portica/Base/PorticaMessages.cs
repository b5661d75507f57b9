namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The session agent response ids the WinBaseFsm checks (same values as PFCMSG).
    /// </summary>
    public enum PorticaMessages
    {
        MSG_LOCK_WORKSTATION_RSP = (int)PFCMSG.PFCMSG_COM_LOCKWORKSTATION_RSP,
        MSG_WTS_DISCONNECT_SESSION_RSP = (int)PFCMSG.PFCMSG_COM_WTS_DISCONNECT_SESSION_RSP,
        MSG_GET_LAST_INPUT_INFO_RSP = (int)PFCMSG.PFCMSG_COM_GET_LAST_INPUT_INFO_RSP,
    }
}
