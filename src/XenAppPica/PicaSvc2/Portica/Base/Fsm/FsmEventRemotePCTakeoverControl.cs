/*
 * Non-waitable state-machine event carrying an RpcaResponseType response; the private setter means
 * only the constructor assigns it.
 */
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    internal class FsmEventRemotePCTakeoverControl : FsmEvent
    {
        public FsmEventRemotePCTakeoverControl(RpcaResponseType response)
            : base(EventIds.RemotePCTakeoverControl)
        {
            Response = response;
        }

        public RpcaResponseType Response { get; private set; }
    }
}
