// StackManager and Acr (namespace Obrotro.Portica) write Ioctl.IOCTL.X; IcaSession imports the namespace.
global using Ioctl = Obrotro.Portica.ICA.Ioctl;

using System;

namespace Obrotro.Portica.ICA.Ioctl
{
    /// <summary>
    /// ICA driver I/O control codes (CTL_CODE(FILE_DEVICE_TERMSRV, function, METHOD_NEITHER, FILE_ANY_ACCESS)),
    /// issued on a stack, a connection or a channel.
    /// </summary>
    internal enum IOCTL : uint
    {
        // Stack
        ICA_STACK_CANCEL_IO = 0x8000007F,
        ICA_STACK_QUERY_CLIENT = 0x00380803,
        ICA_STACK_QUERY_CREDENTIALS = 0x00380807,
        ICA_STACK_QUERY_WANSCALER_CONFIG = 0x0038080B,
        ICA_STACK_QUERY_MONITOR_LAYOUT = 0x0038080F,
        ICA_STACK_SET_CLIENT_DATA = 0x00380813,
        ICA_STACK_SET_DIAGNOSTIC_INFO = 0x00380817,
        ICA_STACK_DISABLE_GRAPHICS = 0x0038081B,
        ICA_STACK_DISABLE_DRIVER = 0x0038081F,
        ICA_STACK_QUERY_MODULE_DATA = 0x00380823,
        ICA_STACK_QUERY_ICA_WRAPPERS = 0x00380827,
        ICA_STACK_QUERY_STATE = 0x0038082B,
        ICA_STACK_QUERY_STATUS = 0x0038082F,
        ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT = 0x00380833,
        ICA_STACK_SEND_KEEPALIVE_PDU = 0x00380837,
        ICA_STACK_GET_MSI_CAPABILTY_FLAGS = 0x0038083B,
        ICA_SET_SESSION_LOGONID = 0x0038083F,
        ICA_SET_EXTENDED_TERMINATE_REASON = 0x00380843,
        ICA_QUERY_COOKIE_CAPABILITY = 0x00380847,
        ICA_QUERY_COOKIE = 0x0038084B,
        ICA_SET_COOKIE = 0x0038084F,
        ICA_CTXSR_SETSID = 0x00380853,
        ICA_STACK_SET_CDM_POLICY = 0x00380857,

        // Connection
        ICA_STACK_MSI_USER_POLICY_ENABLE = 0x00380903,
        ICA_UNBIND_VIRTUAL_CHANNEL = 0x00380907,

        // Channel
        ICA_VIRTUAL_BOUND = 0x00380A03,
        ICA_SET_THINWIRE_SETTINGS = 0x00380A07,
        ICA_SET_MAX_COLOR_DEPTH = 0x00380A0B,
        ICA_SET_SESSION_RESOLUTION_INFO = 0x00380A0F,
        ICA_SET_MONITOR_LAYOUT_INFO = 0x00380A13,
        ICA_KEYBOARD_TYPEINFO = 0x00380A17,
        ICA_CHANNEL_INDATA = 0x80000803,
    }

    /// <summary>
    /// Index of each protocol driver in WSCONFIGW.Pd.
    /// </summary>
    internal enum STACK_TD_PD
    {
        STACK_TD_PD_ICA = 0,
    }
}
