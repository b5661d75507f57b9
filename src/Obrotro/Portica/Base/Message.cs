using System;
using System.Collections.Generic;

namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Base of every message exchanged over the named pipe channels. A message carries its type id,
    /// the id that links a response to its request, and the fields of its subclass, which
    /// MessageSerializer writes and reads generically.
    /// </summary>
    public class Message
    {
        #region Data Members
        private static readonly object _prototypesLock = new object();
        private static readonly Dictionary<int, Message> _prototypes = new Dictionary<int, Message>();
        private static readonly Message _clientIdentityPrototype = new MsgClientIdentity();

        private int _messageType;
        private int _linkedId;
        #endregion
        #region Constructors
        /// <summary>
        /// An untyped message, used as the buffer of a read.
        /// </summary>
        public Message()
        {
        }

        protected Message(PFCMSG messageType)
        {
            _messageType = (int)messageType;
        }
        #endregion
        #region Public Properties
        public int MessageType
        {
            get
            {
                return (_messageType);
            }
        }

        public int LinkedId
        {
            get
            {
                return (_linkedId);
            }
            set
            {
                _linkedId = value;
            }
        }
        #endregion
        #region Type Registry
        /// <summary>
        /// Registers the prototype from which a received message of the given type is built.
        /// </summary>
        public static void RegisterMessageType(PFCMSG messageType, Message prototype)
        {
            if (prototype == null)
            {
                throw new ArgumentNullException("prototype");
            }

            lock (_prototypesLock)
            {
                _prototypes[(int)messageType] = prototype;
            }
        }

        public static void UnregisterMessageType(PFCMSG messageType)
        {
            lock (_prototypesLock)
            {
                _prototypes.Remove((int)messageType);
            }
        }

        /// <summary>
        /// Builds an empty message of the subtype registered for the type id (MsgClientIdentity is always
        /// known). An unregistered type id yields the given buffer, which then only carries the header.
        /// </summary>
        internal static Message Create(int messageType, int linkedId, Message buffer)
        {
            Message prototype;

            lock (_prototypesLock)
            {
                if (!_prototypes.TryGetValue(messageType, out prototype) && messageType == (int)PFCMSG.PFCMSG_COM_CLIENT_IDENTITY)
                {
                    prototype = _clientIdentityPrototype;
                }
            }

            Message message = (prototype != null) ? (Message)prototype.MemberwiseClone() : (buffer ?? new Message());
            message._messageType = messageType;
            message._linkedId = linkedId;
            return (message);
        }
        #endregion
    }
}
