// Stand-in for WCF's client side of a duplex contract (System.ServiceModel): it connects to the service's port and
// sends its user name in place of a Windows sign-in.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    /// <summary>
    /// The client's object that the service's callbacks run on.
    /// </summary>
    public class InstanceContext
    {
        /// <summary>
        /// InstanceContext
        /// </summary>
        public InstanceContext(object implementation)
        {
            Implementation = implementation;
        }

        internal object Implementation { get; private set; }
    }

    /// <summary>
    /// A service's address.
    /// </summary>
    public class EndpointAddress
    {
        /// <summary>
        /// EndpointAddress
        /// </summary>
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        /// <summary>
        /// Uri
        /// </summary>
        public Uri Uri { get; private set; }
    }

    /// <summary>
    /// The client's credentials.
    /// </summary>
    public class ClientCredentials
    {
        /// <summary>
        /// Windows credentials; ClientCredential.UserName is the user the client signs in as.
        /// </summary>
        public WindowsClientCredential Windows { get; } = new WindowsClientCredential();
    }

    /// <summary>
    /// Windows credentials.
    /// </summary>
    public class WindowsClientCredential
    {
        /// <summary>
        /// ClientCredential
        /// </summary>
        public NetworkCredential ClientCredential { get; set; } = new NetworkCredential();
    }

    /// <summary>
    /// Makes channels to a duplex service whose callbacks run on the InstanceContext's object.
    /// </summary>
    public class DuplexChannelFactory<TChannel>
    {
        private readonly InstanceContext _callbackInstance;
        private readonly EndpointAddress _remoteAddress;

        /// <summary>
        /// DuplexChannelFactory
        /// </summary>
        public DuplexChannelFactory(InstanceContext callbackInstance, Binding binding, EndpointAddress remoteAddress)
        {
            _callbackInstance = callbackInstance;
            _remoteAddress = remoteAddress;
        }

        /// <summary>
        /// Credentials
        /// </summary>
        public ClientCredentials Credentials { get; } = new ClientCredentials();

        /// <summary>
        /// Connects, signs in as ClientCredential.UserName (else Environment.UserName) and returns the channel, which
        /// is also an ICommunicationObject.
        /// </summary>
        public TChannel CreateChannel()
        {
            string stringUserName = Credentials.Windows.ClientCredential.UserName;
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(_remoteAddress.Uri.Host, _remoteAddress.Uri.Port);
            Type callbackContract = typeof(TChannel).GetCustomAttribute<ServiceContractAttribute>().CallbackContract;
            return (TChannel)(object)Channel.Open(typeof(TChannel), socket, callbackContract, _callbackInstance.Implementation,
                string.IsNullOrEmpty(stringUserName) ? Environment.UserName : stringUserName);
        }
    }
}
