/*
 * Serves IPrintManager over .NET Remoting. Publish opens a TCP channel on PrintManagerProxy.Port
 * and marshals this one instance under PrintManagerProxy.ObjectUri. Unpublish disconnects the
 * instance and then removes the channel, so Publish must have run first. Incoming sets are merged
 * by each table manager in turn, while a read builds one new set from the events and, when asked,
 * the tables.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

using Maestro.Library.Networking;

namespace Maestro.Service
{
    /// <summary>
    /// The service's side of PrintManagerProxy: peers merge their data into the database tables
    /// here, and peers and clients read the events and the tables.
    /// </summary>
    public class PrintManagerEndpoint : MarshalByRefObject, IPrintManager
    {
        private readonly EventsTable _eventsTable;
        private readonly DatabaseTableManager[] _tableManagers;
        private TcpChannel _channel;

        internal PrintManagerEndpoint(EventsTable eventsTable, params DatabaseTableManager[] tableManagers)
        {
            _eventsTable = eventsTable;
            _tableManagers = tableManagers;
        }

        /// <summary>
        /// Published for as long as the service runs, so its lease never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void UpdateNetworkDataSet(NetworkDataSet nds, NetworkDataType dataType, Hashtable filterProperties)
        {
            // Each manager receives the same set, in the order the managers were passed to the
            // constructor.
            foreach (DatabaseTableManager tableManager in _tableManagers)
            {
                tableManager.MergePeerData(nds);
            }
        }

        public NetworkDataSet GetNetworkDataSet(NetworkDataType dataType, Hashtable filterProperties)
        {
            NetworkDataSet nds = new NetworkDataSet();
            _eventsTable.GetNetworkDataSet(nds, dataType, filterProperties);
            // The events table gets every request with its dataType and filter, but the table
            // managers add their data only when dataType holds every bit of DatabaseTables.
            if ((dataType & NetworkDataType.DatabaseTables) == NetworkDataType.DatabaseTables)
            {
                foreach (DatabaseTableManager tableManager in _tableManagers)
                {
                    tableManager.GetData(nds, filterProperties);
                }
            }
            return nds;
        }

        internal void Publish()
        {
            Hashtable properties = new Hashtable();
            properties["name"] = PrintManagerProxy.ObjectUri;
            properties["port"] = PrintManagerProxy.Port;
            // Null sink providers leave the channel on its default formatter sinks, and because a
            // port is set the channel also listens for incoming calls.
            _channel = new TcpChannel(properties, null, null);
            ChannelServices.RegisterChannel(_channel, false);
            RemotingServices.Marshal(this, PrintManagerProxy.ObjectUri, typeof(IPrintManager));
        }

        internal void Unpublish()
        {
            RemotingServices.Disconnect(this);
            ChannelServices.UnregisterChannel(_channel);
        }
    }
}
