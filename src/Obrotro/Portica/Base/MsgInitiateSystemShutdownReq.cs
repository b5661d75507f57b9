/*
 * Asks the session agent for a shutdown or restart, carrying the text, timeout, close and reboot
 * switches and reason flags given to the constructor.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: shut the machine down or restart it.
    /// </summary>
    public class MsgInitiateSystemShutdownReq : Message
    {
        public MsgInitiateSystemShutdownReq(string messageText, int timeout, bool forceAppsClosed, bool rebootAfterShutdown, ShutdownReasonFlags reason)
            : base(PFCMSG.PFCMSG_COM_INITIATE_SYSTEM_SHUTDOWN_REQ)
        {
            MessageText = messageText;
            Timeout = timeout;
            ForceAppsClosed = forceAppsClosed;
            RebootAfterShutdown = rebootAfterShutdown;
            Reason = reason;
        }

        public string MessageText { get; set; }
        public int Timeout { get; set; }
        public bool ForceAppsClosed { get; set; }
        public bool RebootAfterShutdown { get; set; }
        /// <summary>
        /// Sent as 8 bytes like every enum field; each of the two bools takes one byte.
        /// </summary>
        public ShutdownReasonFlags Reason { get; set; }
    }
}
