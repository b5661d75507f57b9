using System;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Raised by the configuration manager when a configuration cannot be loaded, validated or applied.
    /// Derives from Exception (not ApplicationException): SetConfig catches ApplicationException as a lock timeout.
    /// </summary>
    [Serializable]
    public class ConfigurationException : Exception
    {
        public enum ReasonEnum
        {
            InternalError,
            XmlNotWellFormed,
            SchemaValidationFailed,
            LockTimeout,
            OutOfSequenceUpdateRejected,
        }

        private readonly ReasonEnum _reason;

        public ConfigurationException(ReasonEnum reason)
            : base(reason.ToString())
        {
            _reason = reason;
        }

        public ConfigurationException(ReasonEnum reason, string message)
            : base(message)
        {
            _reason = reason;
        }

        public ReasonEnum Reason
        {
            get { return _reason; }
        }
    }
}
