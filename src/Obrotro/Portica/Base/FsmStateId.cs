using System;

namespace Obrotro.Portica.Base
{
    /// <summary>Identifies a state by a member of an enum.</summary>
    public sealed class FsmStateId : FsmEnumId
    {
        public FsmStateId(int enumIndex, Type enumType)
            : base(enumIndex, enumType)
        {
        }
    }
}
