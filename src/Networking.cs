using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Maestro.Library.Networking
{
    [Flags]
    public enum NetworkDataType
    {
        Events = 0x1,
        DatabaseTables = 0x2
    }

    public enum PeerIdentifierType
    {
        byName
    }

    /// <summary>
    /// What a service publishes to its peers and clients over .NET Remoting.
    /// </summary>
    public interface IPrintManager
    {
        void UpdateNetworkDataSet(NetworkDataSet nds, NetworkDataType dataType, Hashtable filterProperties);
        NetworkDataSet GetNetworkDataSet(NetworkDataType dataType, Hashtable filterProperties);
    }

    /// <summary>
    /// Calls the service of another computer over TCP, on the port that every service listens on.
    /// </summary>
    public class PrintManagerProxy
    {
        public const int Port = 48150;
        public const string ObjectUri = "PrintManager";

        private const string ClientChannelName = "tcp";
        private static readonly object _channelSyncObject = new object();

        private readonly IPrintManager _printManager;

        public enum UserCredentials
        {
            LoggedInUser
        }

        /// <summary>
        /// The calls run as the logged-in user. The channel is not secured, and no caller asks
        /// for it, so secure is not used.
        /// </summary>
        public PrintManagerProxy(string computerName, UserCredentials userCredentials, bool secure)
        {
            lock (_channelSyncObject)
            {
                if (ChannelServices.GetChannel(ClientChannelName) == null)
                {
                    ChannelServices.RegisterChannel(new TcpClientChannel(ClientChannelName, null), false);
                }
            }

            _printManager = (IPrintManager)Activator.GetObject(typeof(IPrintManager),
                String.Format("tcp://{0}:{1}/{2}", computerName, Port, ObjectUri));
        }

        public void UpdateNetworkDataSet(NetworkDataSet nds, NetworkDataType dataType, Hashtable filterProperties)
        {
            _printManager.UpdateNetworkDataSet(nds, dataType, filterProperties);
        }

        public NetworkDataSet GetNetworkDataSet(NetworkDataType dataType, Hashtable filterProperties)
        {
            return _printManager.GetNetworkDataSet(dataType, filterProperties);
        }
    }
}
