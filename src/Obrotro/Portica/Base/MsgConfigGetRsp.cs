namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Service to config client: the return code (0 or the COM error of the lookup) and the value.
    /// The tag type (ValueSizeRsp, BoolValueRsp, ...) gives the message type id.
    /// </summary>
    public class MsgConfigGetRsp<TTag, TValue> : Message
        where TTag : ConfigGetTag, new()
    {
        public MsgConfigGetRsp(int retCode, TValue value)
            : base(new TTag().MessageType)
        {
            RetCode = retCode;
            Value = value;
        }

        public int RetCode { get; set; }
        public TValue Value { get; set; }
    }
}
