namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Authenticator filter to service: the brokered logon ticket of a session.
    /// </summary>
    public class MsgBrokeredRemoteSessionTicket : Message
    {
        public MsgBrokeredRemoteSessionTicket()
            : base(PFCMSG.PFCMSG_COM_BROKERED_LAUNCH_TICKET)
        {
        }

        public int SessionId { get; set; }
        public string Ticket1 { get; set; }
        public string Ticket2 { get; set; }
    }
}
