// Stand-in for WCF's ServiceHost and NetTcpBinding (System.ServiceModel): it listens on the endpoint's port, and each
// connection is one session with its own service instance and callback channel.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Threading;

namespace System.ServiceModel.Channels
{
    /// <summary>
    /// A binding; the stand-in has one transport only.
    /// </summary>
    public abstract class Binding
    {
    }
}

namespace System.ServiceModel
{
    /// <summary>
    /// net.tcp binding.
    /// </summary>
    public class NetTcpBinding : Binding
    {
    }

    /// <summary>
    /// Hosts a service type on a net.tcp endpoint.
    /// </summary>
    public class ServiceHost
    {
        private readonly Type _serviceType;
        private readonly Uri[] _baseAddresses;
        private readonly List<Channel> _listChannels = new List<Channel>();
        private Type _contract;
        private Uri _address;
        private TcpListener _listener;

        /// <summary>
        /// ServiceHost
        /// </summary>
        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            _serviceType = serviceType;
            _baseAddresses = baseAddresses;
        }

        /// <summary>
        /// Serves the contract, named by its full name, on the address (absolute, or relative to the first base address).
        /// </summary>
        public void AddServiceEndpoint(string implementedContract, Binding binding, string address)
        {
            _contract = Array.Find(_serviceType.GetInterfaces(), contract => contract.FullName == implementedContract);
            _address = _baseAddresses.Length == 0 ? new Uri(address) : new Uri(_baseAddresses[0], address);
        }

        /// <summary>
        /// Starts listening on the endpoint's port.
        /// </summary>
        public void Open()
        {
            Type callbackContract = _contract.GetCustomAttribute<ServiceContractAttribute>().CallbackContract;
            _listener = TcpListener.Create(_address.Port);
            _listener.Start();
            new Thread(() => Accept(callbackContract)) { IsBackground = true }.Start();
        }

        private void Accept(Type callbackContract)
        {
            try
            {
                while (true)
                {
                    Channel callbackChannel = Channel.Open(callbackContract, _listener.AcceptSocket(), _contract,
                        Activator.CreateInstance(_serviceType), null);
                    lock (_listChannels)
                    {
                        _listChannels.Add(callbackChannel);
                    }
                    callbackChannel.Closed += (sender, e) =>
                    {
                        lock (_listChannels)
                        {
                            _listChannels.Remove(callbackChannel);
                        }
                    };
                }
            }
            catch (SocketException)
            {
                // Close stopped the listener.
            }
        }

        /// <summary>
        /// Stops listening and closes every session.
        /// </summary>
        public void Close()
        {
            _listener.Stop();
            Channel[] channels;
            lock (_listChannels)
            {
                channels = _listChannels.ToArray();
            }
            foreach (Channel channel in channels)
            {
                channel.Close();
            }
        }
    }
}
