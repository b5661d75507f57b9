namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Any channel, client to service: the client's first message, naming its Windows session.
    /// </summary>
    public class MsgClientIdentity : Message
    {
        public MsgClientIdentity()
            : base(PFCMSG.PFCMSG_COM_CLIENT_IDENTITY)
        {
        }

        public int SessionId { get; set; }
    }
}
