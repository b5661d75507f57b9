/*
 * Exception type for the Portica namespace; its three constructors only pass a message and an
 * inner exception on to Exception.
 */
using System;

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
    }
}
