namespace Obrotro.Portica
{
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;
    using System.Reflection;

    /// <summary>
    /// Interprets received User Agent messages and directs them to the business object.
    /// </summary>
    internal class UserAgentFacade : CommunicationChannelFacade<UserAgentServerConn>
    {
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<SessionManager>.Instance.ProcessUserAgentRegistered(sessionId);

            functionTrace.Exit();
        }

        /// <summary>
        /// Interpret a received message and direct it to the appropriate method.
        /// </summary>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection,
                Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }
    }
}
