// Plain stand-in for the Windows failover cluster. A cluster is described by the XML file that
// the environment variable MAESTRO_CLUSTER names; with no such file there is no cluster.
//   <Cluster Name="CLUSTER1">
//     <Node Name="NODE1" />
//     <Group><MaestroServiceResource State="Online" OwnerNode="NODE1"
//            StorageDirectory="/mnt/shared" ClusterGUID="{...}" /></Group>
//   </Cluster>
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Maestro.Clustering
{
    /// <summary>
    /// The Windows cluster resource states.
    /// </summary>
    public enum ClusterResourceState
    {
        Unknown = -1,
        Inherited = 0,
        Initializing = 1,
        Online = 2,
        Offline = 3,
        Failed = 4,
        Pending = 128,
        OnlinePending = 129,
        OfflinePending = 130
    }

    public class ClusterNode
    {
        public ClusterNode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class MaestroServiceResource
    {
        public ClusterResourceState State { get; internal set; }
        public ClusterNode OwnerNode { get; internal set; }
        public string StorageDirectory { get; internal set; }
        public string ClusterGUID { get; internal set; }
    }

    public class ClusterResourceGroup
    {
        /// <summary>
        /// Null when the group holds no service resource.
        /// </summary>
        public MaestroServiceResource MaestroServiceResource { get; internal set; }
    }

    public class Cluster : IDisposable
    {
        public const string ConfigurationVariable = "MAESTRO_CLUSTER";

        /// <summary>
        /// Throws when no cluster file is named or the file is missing.
        /// </summary>
        public Cluster()
        {
            XmlElement root = Load();
            Name = root.GetAttribute("Name");
            List<ClusterNode> nodes = new List<ClusterNode>();
            foreach (XmlElement node in root.SelectNodes("Node"))
                nodes.Add(new ClusterNode(node.GetAttribute("Name")));
            Nodes = nodes.AsReadOnly();
        }

        public string Name { get; private set; }

        public ReadOnlyCollection<ClusterNode> Nodes { get; private set; }

        /// <summary>
        /// Read from the file on each call, so a change of state shows.
        /// </summary>
        public ReadOnlyCollection<ClusterResourceGroup> ResourceGroups
        {
            get
            {
                List<ClusterResourceGroup> groups = new List<ClusterResourceGroup>();
                foreach (XmlElement group in Load().SelectNodes("Group"))
                {
                    ClusterResourceGroup resourceGroup = new ClusterResourceGroup();
                    XmlElement resource = group.SelectSingleNode("MaestroServiceResource") as XmlElement;
                    if (resource != null)
                    {
                        resourceGroup.MaestroServiceResource = new MaestroServiceResource
                        {
                            State = (ClusterResourceState)Enum.Parse(typeof(ClusterResourceState), resource.GetAttribute("State")),
                            OwnerNode = new ClusterNode(resource.GetAttribute("OwnerNode")),
                            StorageDirectory = resource.HasAttribute("StorageDirectory") ? resource.GetAttribute("StorageDirectory") : null,
                            ClusterGUID = resource.GetAttribute("ClusterGUID")
                        };
                    }
                    groups.Add(resourceGroup);
                }
                return groups.AsReadOnly();
            }
        }

        public void Dispose()
        {
        }

        private static XmlElement Load()
        {
            string path = Environment.GetEnvironmentVariable(ConfigurationVariable);
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("The cluster service is not available on this computer.");

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(path);
            return document.DocumentElement;
        }
    }
}
