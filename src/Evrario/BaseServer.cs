using Core.Utils;

namespace Evrario
{
    public class RequestBaseBehaviour : BaseBehaviour
    {
    }

    /// <summary>
    /// Base of the game's request groups; keeps the behaviour that owns them (null when the owner
    /// is not a RequestBaseBehaviour).
    /// </summary>
    public class BaseServer
    {
        protected RequestBaseBehaviour m_requestBehaviour;

        public BaseServer(RequestBaseBehaviour requestBehaviour)
        {
            m_requestBehaviour = requestBehaviour;
        }
    }
}
