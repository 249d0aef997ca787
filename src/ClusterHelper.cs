/*
 * Holds process-wide cluster state in static fields. InitializeCluster opens the cluster, looks
 * for an online or pending Maestro service resource, and redirects the peer cache and universal
 * data paths into that resource's storage directory. The other members read those fields and
 * return null or false when no cluster was opened. When startup found a cluster but no online
 * resource, CheckForClusterOnline asks again. Once one appears it launches the service executable
 * with a restart switch on the owner node and a stop switch on any other node. FreeCluster drops
 * the resource and disposes the cluster.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using IO=System.IO;
using Storage=Maestro.Storage;
using Maestro;
using Maestro.Clustering;

namespace Maestro.Service 
{ 
    public static class ClusterHelper
    {
        /// <summary>
        /// Reset by InitializeCluster and set once a restart or stop process has been launched;
        /// while true, CheckForClusterOnline does nothing.
        /// </summary>
        private static bool _serviceRestarting = false;

        private static Cluster _cluster;
        private static MaestroServiceResource _resource;
        private static string _peerCachePath;
        private static string _universalDataPath;
        /// <summary>
        /// Taken from the first Maestro service resource GetOnlineResource meets, whether or not it
        /// is online, and never replaced afterwards.
        /// </summary>
        private static string _clusterGuid;


        public static MaestroServiceResource Resource
        {
            get { return _resource; }
        }

        public static string ClusterName()
        {
            if (_cluster != null)
            {
                return _cluster.Name;
            }
            return null;
        }

        public static string ClusterGuid
        {
            get { return _clusterGuid; }
        }

        /// <summary>
        /// Reports only what InitializeCluster found; the cluster is not queried again here.
        /// </summary>
        public static bool IsResourceOnline()
        {
            return _resource != null;
        }

        public static string PeerCachePath
        {
            get { return _peerCachePath; }
        }

        public static string UniversalDataPath
        {
            get { return _universalDataPath; }
        }

        /// <summary>
        /// Any failure while opening the cluster or searching it is swallowed; the paths are still
        /// computed, falling back to the local paths when no resource was found.
        /// </summary>
        public static void InitializeCluster()
        {
            _serviceRestarting = false;
            try
            {
                _cluster = new Cluster();
                _resource = GetOnlineResource();
            }
            catch (Exception)
            {
            }

            _peerCachePath = GetStoragePath(Storage.File.PeerCachePath);
            _universalDataPath = GetStoragePath(Storage.File.UniversalDataPath);
        }

        private static string GetStoragePath(string localPath)
        {
            // Assumes localPath starts with the ApplicationData directory plus one separator. With
            // ApplicationData "D\App", localPath "D\App\Peer" and storage directory "S\Res", the
            // remainder is "Peer" and the result is "S\Res\Peer".
            string path = localPath;
            if (_resource != null)
            {
                string storageDirectory = _resource.StorageDirectory;
                if (storageDirectory != null)
                {
                    string applicationDataPath = Storage.Directory.ApplicationData;
                    path = IO.Path.Combine(storageDirectory, localPath.Substring(applicationDataPath.Length + 1));
                }
            }

            return path;
        }

        public static void FreeCluster()
        {
            if (_cluster != null)
            {
                // The resource is cleared first, so IsResourceOnline reports false once the
                // cluster is gone.
                _resource = null;
                _cluster.Dispose();
                _cluster = null;
            }
        }

        public static void CheckForClusterOnline()
        {
            // Acts only when a cluster exists but no resource was online at startup, and no restart
            // or stop has been launched since. The owner node name is compared case-sensitively
            // with the local name.
            if (!_serviceRestarting && _cluster != null && _resource == null)
            {
                MaestroServiceResource resource = GetOnlineResource();
                if (resource != null)
                {
                    if(MaestroService.TraceLevelSwitch.TraceInfo)
                    {
                        Trace.TraceInformation("CheckForClusterOnline  owner: {0}  local: {1}\n", resource.OwnerNode.Name, ComputerUtility.NodeComputerName);
                    }
                    if (resource.OwnerNode.Name == ComputerUtility.NodeComputerName)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceInfo)
                        {
                            Trace.TraceInformation("CheckForClusterOnline  Restarting service as a cluster resource.\n");
                        }
                        RestartService();
                    }
                    else
                    {
                        if (MaestroService.TraceLevelSwitch.TraceInfo)
                        {
                            Trace.TraceInformation("CheckForClusterOnline  Stopping service since it should not run on a passive cluster node.\n");
                        }
                        StopService();
                    }
                }
            }
        }

        public static ReadOnlyCollection<ClusterNode> GetNodes()
        {
            if (_cluster != null)
            {
                return _cluster.Nodes;
            }
            return null;
        }

        public static MaestroServiceResource GetOnlineResource()
        {
            if (_cluster != null)
            {
                // Returns the first resource in group order whose state is Online or
                // OnlinePending, or null when there is none or no cluster was opened.
                foreach (ClusterResourceGroup group in _cluster.ResourceGroups)
                {
                    MaestroServiceResource resource = group.MaestroServiceResource;
                    if (resource != null)
                    {
                        if (_clusterGuid == null)
                        {
                            _clusterGuid = resource.ClusterGUID;
                        }
                        // A pending resource counts as online, so the caller can act before it has
                        // fully come up.
                        if (resource.State == ClusterResourceState.Online || resource.State == ClusterResourceState.OnlinePending)
                        {
                            return resource;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a separate process and returns without waiting for it. A launch failure is only
        /// traced and leaves the next check free to try again; StopService behaves the same way.
        /// </summary>
        private static void RestartService()
        {
            try
            {
                // Set once launched, so later checks launch nothing more until the next start.
                using (Process.Start(Identity.Component.ServicePath, "/restart"))
                {
                    _serviceRestarting = true;
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("ClusterHelper.RestartService   Exception: {0}\n", ex.Message);
                }
            }

        }

        private static void StopService()
        {
            try
            {
                using (Process.Start(Identity.Component.ServicePath, "/stop"))
                {
                    // The using block only releases the process handle; the launched process keeps
                    // running.
                    _serviceRestarting = true;
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("ClusterHelper.StopService   Exception: {0}\n", ex.Message);
                }
            }

        }
    }
}
