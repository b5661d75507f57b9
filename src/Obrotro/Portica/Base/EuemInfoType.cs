namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The kind of timing record sent to the EUEM relay (MsgEuemRecordInfo carries it as an int).
    /// </summary>
    public enum EuemInfoType
    {
        SessionLogOff = 0,
        ProfileLoadingDuration = 1,
        LogonScriptDurationStart = 2,
        LogonScriptDurationEnd = 3,
        SessionCreationDurationEnd = 4,
        CredentialAuthenticationDuration = 5,
    }
}
