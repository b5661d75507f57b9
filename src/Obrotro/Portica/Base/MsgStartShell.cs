namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to user agent, one way: start the shell.
    /// </summary>
    public class MsgStartShell : Message
    {
        public MsgStartShell()
            : base(PFCMSG.PFCMSG_COM_START_SHELL)
        {
        }
    }
}
