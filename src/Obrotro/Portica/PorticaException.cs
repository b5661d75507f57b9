using System;
using System.Runtime.Serialization;

namespace Obrotro.Portica
{
    [Serializable]
    public class PorticaException : Exception
    {
        public PorticaException()
        {
        }

        public PorticaException(string message)
            : base(message)
        {
        }

        public PorticaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected PorticaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
