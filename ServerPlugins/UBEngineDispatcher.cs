using System.Threading;
using LinCom;

namespace ServerPlugins
{
    /// <summary>The engine's route; DeputyServer keeps one engine session at a time.</summary>
    class UBEngineDispatcher : UBDispatcher
    {
        public UBEngineDispatcher(ISession session, SynchronizationContext synchronizationContext) : base(session, synchronizationContext)
        {
        }
    }
}
