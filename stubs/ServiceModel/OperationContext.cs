// Stand-in for WCF's OperationContext and ServiceSecurityContext (System.ServiceModel), and for the Windows sign-in
// behind them: the session's identity is the user name that its client sent when it connected; no password is checked.
using System.Security.Principal;

namespace System.ServiceModel
{
    /// <summary>
    /// The session of the call that runs on this thread.
    /// </summary>
    public sealed class OperationContext
    {
        private readonly object _callbackChannel;

        internal OperationContext(object callbackChannel, string userName)
        {
            _callbackChannel = callbackChannel;
            ServiceSecurityContext = new ServiceSecurityContext(new GenericIdentity(userName));
        }

        /// <summary>
        /// The context of the call that runs on this thread; null outside a service call.
        /// </summary>
        [field: ThreadStatic]
        public static OperationContext Current { get; internal set; }

        /// <summary>
        /// Who the session's client signed in as.
        /// </summary>
        public ServiceSecurityContext ServiceSecurityContext { get; private set; }

        /// <summary>
        /// The session's callback channel: the same object for every call of the session.
        /// </summary>
        public T GetCallbackChannel<T>()
        {
            return (T)_callbackChannel;
        }
    }

    /// <summary>
    /// Who a session's client is.
    /// </summary>
    public class ServiceSecurityContext
    {
        /// <summary>
        /// ServiceSecurityContext
        /// </summary>
        public ServiceSecurityContext(IIdentity primaryIdentity)
        {
            PrimaryIdentity = primaryIdentity;
        }

        /// <summary>
        /// The client's identity; its Name is the user name.
        /// </summary>
        public IIdentity PrimaryIdentity { get; private set; }
    }
}
