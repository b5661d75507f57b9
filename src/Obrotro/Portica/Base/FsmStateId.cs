using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Identifies a state by a member of an enum. Equal when enum type and index are equal.
    /// </summary>
    public sealed class FsmStateId
    {
        private readonly int _enumIndex;
        private readonly Type _enumType;

        public FsmStateId(int enumIndex, Type enumType)
        {
            _enumIndex = enumIndex;
            _enumType = enumType;
        }

        public int EnumIndex
        {
            get { return _enumIndex; }
        }

        public Type EnumType
        {
            get { return _enumType; }
        }

        public string Name
        {
            get { return Enum.GetName(_enumType, _enumIndex) ?? _enumIndex.ToString(); }
        }

        public override bool Equals(object obj)
        {
            FsmStateId other = obj as FsmStateId;
            return other != null && other._enumIndex == _enumIndex && other._enumType == _enumType;
        }

        public override int GetHashCode()
        {
            return _enumIndex ^ _enumType.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
