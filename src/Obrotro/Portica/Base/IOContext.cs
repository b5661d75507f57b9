namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The state of one I/O on a pipe connection: for a read, the frame being filled (first the 4-byte
    /// length, then the payload) and the message buffer the reader passed.
    /// </summary>
    public class IOContext
    {
        #region Data Members
        private const int LengthPrefixSize = 4;
        #endregion
        #region Constructors
        internal IOContext(Message message)
        {
            Message = message;
            Buffer = new byte[LengthPrefixSize];
        }
        #endregion
        #region Properties
        internal Message Message { get; private set; }

        internal byte[] Buffer { get; private set; }

        internal int Offset { get; set; }

        internal bool IsPayload { get; private set; }

        /// <summary>
        /// Once the length prefix is complete, makes room for the payload it announces.
        /// </summary>
        internal void StartPayload()
        {
            Buffer = new byte[System.BitConverter.ToInt32(Buffer, 0)];
            Offset = 0;
            IsPayload = true;
        }
        #endregion
    }
}
