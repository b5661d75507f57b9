namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Config client to service: asks for the value of a configuration path. The tag type
    /// (ValueSizeReq, BoolValueReq, ...) says which kind of value, and so the message type id.
    /// </summary>
    public class MsgConfigGetReq<TTag> : Message
        where TTag : ConfigGetTag, new()
    {
        public MsgConfigGetReq()
            : base(new TTag().MessageType)
        {
        }

        public string Name { get; set; }
    }
}
