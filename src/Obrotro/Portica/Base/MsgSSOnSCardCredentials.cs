namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to smart card authenticator: the smart card PIN for single sign-on.
    /// </summary>
    public class MsgSSOnSCardCredentials : Message
    {
        public MsgSSOnSCardCredentials(byte[] pin)
            : base(PFCMSG.PFCMSG_COM_SSON_SCARD_CREDENTIALS)
        {
            Pin = pin;
        }

        public byte[] Pin { get; set; }
    }
}
