namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to user agent, one way: stop the shell.
    /// </summary>
    public class MsgStopShell : Message
    {
        public MsgStopShell()
            : base(PFCMSG.PFCMSG_COM_STOP_SHELL)
        {
        }
    }
}
