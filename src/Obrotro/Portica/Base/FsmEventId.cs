using System;

namespace Obrotro.Portica.Base
{
    /// <summary>Identifies an event by a member of an enum: the key of the transition tables.</summary>
    public sealed class FsmEventId : FsmEnumId
    {
        public FsmEventId(int enumIndex, Type enumType)
            : base(enumIndex, enumType)
        {
        }
    }
}
