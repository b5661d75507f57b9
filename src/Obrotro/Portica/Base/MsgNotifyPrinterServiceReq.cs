namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: tell the printer service of a session change.
    /// </summary>
    public class MsgNotifyPrinterServiceReq : Message
    {
        public MsgNotifyPrinterServiceReq(int sessionChangeReason, int sessionId)
            : base(PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_REQ)
        {
            SessionChangeReason = sessionChangeReason;
            SessionId = sessionId;
        }

        public int SessionChangeReason { get; set; }
        public int SessionId { get; set; }
    }
}
