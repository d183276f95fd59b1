/*
 * Starts the coordinator service on the net.tcp address given as the first command-line argument,
 * or on the default address, and keeps it open until Enter is pressed, then closes the host.
 */
using System;
using System.ServiceModel;
using Symenex.Coordinator.Library;

namespace Symenex.Coordinator.Host
{
    /// <summary>
    /// Console host of the coordinator service
    /// </summary>
    public static class Program
    {
        const string DEFAULT_ADDRESS = "net.tcp://localhost:8733/Symenex/Coordinator";

        static void Main(string[] args)
        {
            string stringAddress = args.Length > 0 ? args[0] : DEFAULT_ADDRESS;
            ServiceHost serviceHost = OpenServiceHost(stringAddress);
            Console.WriteLine("Symenex Coordinator listens on {0}. Press Enter to stop.", stringAddress);
            Console.ReadLine();
            serviceHost.Close();
        }

        /// <summary>
        /// Opens the coordinator service on a net.tcp address
        /// </summary>
        /// <param name="stringAddress"></param>
        public static ServiceHost OpenServiceHost(string stringAddress)
        {
            ServiceHost serviceHost = new ServiceHost(typeof(CoordinatorService), new Uri(stringAddress));
            // The contract is matched by its full name, and the empty address puts the endpoint at
            // the base address itself.
            serviceHost.AddServiceEndpoint("Symenex.Coordinator.Library.ICoordinatorService", new NetTcpBinding(), string.Empty);
            serviceHost.Open();
            return serviceHost;
        }
    }
}
