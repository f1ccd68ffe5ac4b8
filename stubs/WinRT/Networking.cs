// Stand-in for the WinRT Windows.Networking types the code uses: host names and endpoint pairs
// (Wi-Fi Direct links), this machine's host names (Connectivity) and a TCP stream socket (Sockets).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Windows.Foundation;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            DisplayName = hostName;
        }

        public string DisplayName { get; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public sealed class EndpointPair
    {
        public EndpointPair(HostName localHostName, string localServiceName, HostName remoteHostName, string remoteServiceName)
        {
            LocalHostName = localHostName;
            LocalServiceName = localServiceName;
            RemoteHostName = remoteHostName;
            RemoteServiceName = remoteServiceName;
        }

        public HostName LocalHostName { get; }
        public string LocalServiceName { get; }
        public HostName RemoteHostName { get; }
        public string RemoteServiceName { get; }
    }
}

namespace Windows.Networking.Connectivity
{
    public static class NetworkInformation
    {
        /// <summary>The IP addresses of this machine's interfaces that are up.</summary>
        public static IReadOnlyList<HostName> GetHostNames()
        {
            List<HostName> names = new List<HostName>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                if (nic.OperationalStatus == OperationalStatus.Up)
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                        names.Add(new HostName(address.Address.ToString()));
            return names;
        }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient FClient = new TcpClient();

        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(() => FClient.Connect(remoteHostName.DisplayName, int.Parse(remoteServiceName)));
        }

        public void Dispose()
        {
            FClient.Close();
        }
    }
}
