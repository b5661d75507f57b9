namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to EUEM relay, one way: a timing record (an EuemInfoType) of a session.
    /// </summary>
    public class MsgEuemRecordInfo : Message
    {
        public MsgEuemRecordInfo(int sessionId, int infoType, string info)
            : base(PFCMSG.PFCMSG_COM_EUEM_RECORD_INFO)
        {
            SessionId = sessionId;
            InfoType = infoType;
            Info = info;
        }

        public int SessionId { get; set; }
        public int InfoType { get; set; }
        public string Info { get; set; }
    }
}
