using System;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Arguments of a broken ICA connection: why the connection ended.
    /// </summary>
    internal class BrokenCnxnArgs : EventArgs
    {
        private readonly BROKENCLASS _reason;

        public BrokenCnxnArgs(BROKENCLASS reason)
        {
            _reason = reason;
        }

        public BROKENCLASS Reason
        {
            get { return _reason; }
        }
    }
}
