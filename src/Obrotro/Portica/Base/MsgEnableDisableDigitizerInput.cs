namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent, one way: enable or disable the digitizer input.
    /// </summary>
    public class MsgEnableDisableDigitizerInput : Message
    {
        public MsgEnableDisableDigitizerInput(bool enable)
            : base(PFCMSG.PFCMSG_COM_ENABLE_DISABLE_DIGITIZER_INPUT)
        {
            Enable = enable;
        }

        public bool Enable { get; set; }
    }
}
