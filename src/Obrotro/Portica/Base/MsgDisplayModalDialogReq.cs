/*
 * Asks for a modal dialog described by three enums and a timeout, with optional text and caption
 * set after construction.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to session agent: show a modal dialog to the user.
    /// </summary>
    public class MsgDisplayModalDialogReq : Message
    {
        /// <summary>
        /// Each of the three enums is sent as 8 bytes.
        /// </summary>
        public MsgDisplayModalDialogReq(ModalDialogType dialogType, ModalDialogTopic topic, ModalDialogFlags flags, int timeout)
            : base(PFCMSG.PFCMSG_COM_DISPLAY_MODAL_DIALOG_REQ)
        {
            DialogType = dialogType;
            Topic = topic;
            Flags = flags;
            Timeout = timeout;
        }

        public ModalDialogType DialogType { get; set; }
        public ModalDialogTopic Topic { get; set; }
        public ModalDialogFlags Flags { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// Left null by the constructor; a null string is sent as the single byte 0.
        /// </summary>
        public string OptionalText { get; set; }
        public string OptionalCaption { get; set; }
    }
}
