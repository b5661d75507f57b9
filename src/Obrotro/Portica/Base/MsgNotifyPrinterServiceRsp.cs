namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Session agent to service: the printer service was told.
    /// </summary>
    public class MsgNotifyPrinterServiceRsp : Message
    {
        public MsgNotifyPrinterServiceRsp()
            : base(PFCMSG.PFCMSG_COM_NOTIFY_PRINTER_SERVICE_RSP)
        {
        }
    }
}
