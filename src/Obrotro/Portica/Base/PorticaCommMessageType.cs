/*
 * Names fifteen PFCMSG ids, five for client identity, app launch info, app events, remote app
 * enumeration and client module data, and ten for configuration reads. Each member is its PFCMSG
 * value cast to int, so code switching on this enum matches the ids carried in messages.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The type ids the config, ICA interface and DVC controller facades switch on (same values as PFCMSG).
    /// </summary>
    public enum PorticaCommMessageType
    {
        /// <summary>
        /// Since each value comes from PFCMSG, changing a PFCMSG id changes the matching member
        /// here with it.
        /// </summary>
        ClientIdentity = (int)PFCMSG.PFCMSG_COM_CLIENT_IDENTITY,
        AppLaunchInfoReq = (int)PFCMSG.PFCMSG_COM_GET_APPLAUNCHINFO_REQ,
        NotifyAppEvent = (int)PFCMSG.PFCMSG_COM_NOTIFY_APP_EVENT,
        EnumRSAppsReq = (int)PFCMSG.PFCMSG_COM_ENUM_RSAPPS_REQ,
        GetClientModuleDataReq = (int)PFCMSG.PFCMSG_COM_GET_CLIENTMODULEDATAREQ,
        ConfigGetValueSizeReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_SIZE_REQ,
        ConfigGetValueTypeReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_TYPE_REQ,
        ConfigGetBoolValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BOOL_VALUE_REQ,
        ConfigGetNumberValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_NUMBER_VALUE_REQ,
        ConfigGetStringValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ,
        ConfigGetMultiStringValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_MULTI_STRING_VALUE_REQ,
        ConfigGetChildNamesReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_CHILD_NAMES_REQ,
        ConfigGetBinaryValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BINARY_VALUE_REQ,
        ConfigGetPolicyStateReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_POLICY_STATE_REQ,
        ConfigGetDynamicNumber64ValueReq = (int)PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_REQ,
    }
}
