/*
 * Drives ClusterHelper from an XML cluster description whose path is stored in the environment
 * variable that Cluster reads. InitializeCluster has to run after the file is written. The tests
 * then check the storage paths, cluster name, nodes and guid it exposes against that file. Dispose
 * frees the cluster state and clears the variable, because ClusterHelper's state is static and the
 * next test must start with no cluster.
 */
using System;
using System.Diagnostics;
using System.IO;
using Maestro.Clustering;
using Xunit;

namespace Maestro.Service.Tests
{
    public class ClusterTests : IDisposable
    {
        private readonly string _directory = TestSupport.NewTempDirectory();
        private readonly string _clusterFile;

        public ClusterTests()
        {
            _clusterFile = Path.Combine(_directory, "cluster.xml");
        }

        public void Dispose()
        {
            ClusterHelper.FreeCluster();
            Environment.SetEnvironmentVariable(Cluster.ConfigurationVariable, null);
        }

        private void WriteCluster(string state, string ownerNode)
        {
            // Writes one node and two groups, the first of them empty, so the resource has to be
            // found in the second group. The doubled braces produce a literal {c1} guid, and
            // storage is a shared folder under the test's temp directory.
            File.WriteAllText(_clusterFile, String.Format(
                "<Cluster Name='CLUSTER1'><Node Name='{1}' /><Group />" +
                "<Group><MaestroServiceResource State='{0}' OwnerNode='{1}' StorageDirectory='{2}' ClusterGUID='{{c1}}' /></Group></Cluster>",
                state, ownerNode, Path.Combine(_directory, "shared")));
            Environment.SetEnvironmentVariable(Cluster.ConfigurationVariable, _clusterFile);
        }

        [Fact]
        public void WithNoClusterTheStoragePathsStayLocal()
        {
            ClusterHelper.InitializeCluster();

            Assert.False(ClusterHelper.IsResourceOnline());
            Assert.Null(ClusterHelper.ClusterName());
            // With no configuration variable set, the helper falls back to the local Storage.File
            // paths.
            Assert.Equal(Storage.File.PeerCachePath, ClusterHelper.PeerCachePath);
            Assert.Equal(Storage.File.UniversalDataPath, ClusterHelper.UniversalDataPath);
        }

        [Fact]
        public void WithAnOnlineResourceTheStoragePathsMoveOntoItsStorage()
        {
            WriteCluster("Online", "NODE1");

            ClusterHelper.InitializeCluster();

            Assert.True(ClusterHelper.IsResourceOnline());
            Assert.Equal("CLUSTER1", ClusterHelper.ClusterName());
            Assert.Equal("NODE1", ClusterHelper.GetNodes()[0].Name);
            Assert.Equal("{c1}", ClusterHelper.ClusterGuid);
            // An online resource moves the peer cache into a Peers folder, and the universal data
            // file directly into its storage directory.
            Assert.Equal(Path.Combine(_directory, "shared", "Peers", "PeerCache.txt"), ClusterHelper.PeerCachePath);
            Assert.Equal(Path.Combine(_directory, "shared", "UniversalData.xml"), ClusterHelper.UniversalDataPath);
        }

        [Fact]
        public void AResourceThatComesOnlineLaterRestartsOrStopsTheService()
        {
            // The owner is this computer's node name, so once the resource goes online here the
            // service should restart as a cluster resource rather than stop.
            WriteCluster("Offline", ComputerUtility.NodeComputerName);
            ClusterHelper.InitializeCluster();
            Assert.False(ClusterHelper.IsResourceOnline());

            using (TraceCapture trace = new TraceCapture(TraceLevel.Info))
            {
                ClusterHelper.CheckForClusterOnline();
                // While the resource is still offline, a check traces nothing under its own name.
                Assert.DoesNotContain("CheckForClusterOnline", trace.Text);

                WriteCluster("Online", ComputerUtility.NodeComputerName);
                ClusterHelper.CheckForClusterOnline();
                Assert.Contains("Restarting service as a cluster resource", trace.Text);

                // The restart is launched once, however often the check runs before it happens.
                string traced = trace.Text;
                ClusterHelper.CheckForClusterOnline();
                Assert.Equal(traced, trace.Text);

                // A service started again in this process checks again.
                WriteCluster("Offline", "OTHERNODE");
                // Initializing again resets the one-time restart. A pending resource owned by
                // another node makes this node passive, so the next check traces a stop.
                ClusterHelper.InitializeCluster();
                WriteCluster("OnlinePending", "OTHERNODE");
                ClusterHelper.CheckForClusterOnline();
                Assert.Contains("Stopping service since it should not run on a passive cluster node", trace.Text);
            }
        }
    }
}
