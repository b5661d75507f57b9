using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Identifies a state or an event of a state machine by a member of an enum: equal when kind, enum type and index
    /// are equal (the enums of different machines overlap numerically).
    /// </summary>
    public abstract class FsmEnumId
    {
        private readonly int _enumIndex;
        private readonly Type _enumType;

        protected FsmEnumId(int enumIndex, Type enumType)
        {
            _enumIndex = enumIndex;
            _enumType = enumType;
        }

        public int EnumIndex
        {
            get { return _enumIndex; }
        }

        public string Name
        {
            get { return Enum.GetName(_enumType, _enumIndex) ?? _enumIndex.ToString(); }
        }

        public override bool Equals(object obj)
        {
            FsmEnumId other = obj as FsmEnumId;
            return other != null && other.GetType() == GetType() && other._enumIndex == _enumIndex && other._enumType == _enumType;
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
