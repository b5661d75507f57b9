/*
 * Maps each kind of configuration "get" message to its PFCMSG message type id, one small sealed
 * subclass per kind. The subclasses come in request and response pairs: value size, value type,
 * bool, number, string, multi-string, child names, binary, policy state and dynamic number. None
 * of them holds any state. Each one only overrides MessageType with a getter that returns one
 * fixed enum constant, so a caller that holds a ConfigGetTag can get the id without knowing the
 * concrete class.
 */
namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The tag types of MsgConfigGetReq and MsgConfigGetRsp: each names the message type id of one kind of
    /// configuration request or response.
    /// </summary>
    public abstract class ConfigGetTag
    {
        /// <summary>
        /// Every subclass in this namespace overrides this with a constant, so two instances of the
        /// same subclass always report the same id and the value never changes after construction.
        /// </summary>
        public abstract PFCMSG MessageType { get; }
    }

    /// <summary>
    /// This is the request half of the value-size pair. The matching response tag is ValueSizeRsp,
    /// whose constant has the same name except for the RSP suffix.
    /// </summary>
    public sealed class ValueSizeReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_SIZE_REQ);
            }
        }
    }

    public sealed class ValueSizeRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_SIZE_RSP);
            }
        }
    }

    /// <summary>
    /// This is the request half of the value-type pair; ValueTypeRsp below returns the matching RSP
    /// constant.
    /// </summary>
    public sealed class ValueTypeReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_TYPE_REQ);
            }
        }
    }

    public sealed class ValueTypeRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_VALUE_TYPE_RSP);
            }
        }
    }

    /// <summary>
    /// The bool, number and string tags each follow the same pattern: the Req class returns the
    /// ..._REQ member and the Rsp class the ..._RSP member of the same name.
    /// </summary>
    public sealed class BoolValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BOOL_VALUE_REQ);
            }
        }
    }

    public sealed class BoolValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BOOL_VALUE_RSP);
            }
        }
    }

    public sealed class NumberValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_NUMBER_VALUE_REQ);
            }
        }
    }

    public sealed class NumberValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_NUMBER_VALUE_RSP);
            }
        }
    }

    public sealed class StringValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_REQ);
            }
        }
    }

    public sealed class StringValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_STRING_VALUE_RSP);
            }
        }
    }

    /// <summary>
    /// The multi-string tags are separate from the plain string tags and return their own
    /// MULTI_STRING constants, so the two kinds get distinct message ids.
    /// </summary>
    public sealed class MultiStringValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_MULTI_STRING_VALUE_REQ);
            }
        }
    }

    public sealed class MultiStringValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_MULTI_STRING_VALUE_RSP);
            }
        }
    }

    /// <summary>
    /// The child-names pair returns the CHILD_NAMES constants. Like every tag here, it carries no
    /// payload of its own.
    /// </summary>
    public sealed class ChildNamesReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_CHILD_NAMES_REQ);
            }
        }
    }

    public sealed class ChildNamesRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_CHILD_NAMES_RSP);
            }
        }
    }

    /// <summary>
    /// The binary-value pair returns the BINARY_VALUE constants.
    /// </summary>
    public sealed class BinaryValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BINARY_VALUE_REQ);
            }
        }
    }

    public sealed class BinaryValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_BINARY_VALUE_RSP);
            }
        }
    }

    /// <summary>
    /// The policy-state pair returns the POLICY_STATE constants.
    /// </summary>
    public sealed class PolicyStateReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_POLICY_STATE_REQ);
            }
        }
    }

    public sealed class PolicyStateRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_POLICY_STATE_RSP);
            }
        }
    }

    /// <summary>
    /// The class name reads DynamicNumber64, while the constant it returns is
    /// PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_REQ. When searching by message id, look
    /// for that constant name.
    /// </summary>
    public sealed class DynamicNumber64ValueReq : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_REQ);
            }
        }
    }

    public sealed class DynamicNumber64ValueRsp : ConfigGetTag
    {
        public override PFCMSG MessageType
        {
            get
            {
                return (PFCMSG.PFCMSG_COM_PORTICA_CONFIG_GET_DYNAMIC_NUMBER_VALUE_RSP);
            }
        }
    }
}
