namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The buttons of the modal dialog the session agent shows (MsgDisplayModalDialogReq).
    /// </summary>
    public enum ModalDialogType
    {
        OKCancel = 1,
    }

    /// <summary>
    /// Why the session agent shows the modal dialog.
    /// </summary>
    public enum ModalDialogTopic
    {
        NoSlotAvailable = 0,
        LicensingError = 1,
        EncryptionLevelTooLow = 2,
        BrokeredUserNotLoggedOnUser = 3,
        DirectAccessUsersGroupNotMember = 4,
    }

    /// <summary>
    /// How the session agent lays out the modal dialog.
    /// </summary>
    [System.Flags]
    public enum ModalDialogFlags
    {
        ModalDefault = 0x1,
        ModalBody = 0x2,
        ModalLogo = 0x4,
    }
}
