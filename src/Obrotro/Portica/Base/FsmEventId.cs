using System;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Identifies an event by a member of an enum. It is the key of the transition tables: equal when enum type
    /// and index are equal (the event enums of different machines overlap numerically).
    /// </summary>
    public sealed class FsmEventId
    {
        private readonly int _enumIndex;
        private readonly Type _enumType;

        public FsmEventId(int enumIndex, Type enumType)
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
            FsmEventId other = obj as FsmEventId;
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
