/*
 * Publishes a PrintManagerEndpoint on this computer, backed by an events table and by Jobs and
 * JobStatus managers over one SQLite file. The tests then send it data as a peer would:
 * PeerDataPropagator reads peer names from the cluster helper's peer cache file and pushes queued
 * data sets to each one. A PrintManagerProxy to localhost polls the endpoint until the data
 * arrives, and new managers over the same file confirm it was saved. InitializeCluster runs first
 * so that PeerCachePath is set, and Dispose deletes the peer cache after unpublishing and
 * disposing the rest.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using EventSystem;
using EventSystem.Router;
using Maestro.Library.Networking;
using Xunit;

namespace Maestro.Service.Tests
{
    /// <summary>
    /// A peer's endpoint runs on this computer, reached as localhost.
    /// </summary>
    public class PeerPropagationTests : IDisposable
    {
        private readonly string _connectionString =
            "Data Source='" + Path.Combine(TestSupport.NewTempDirectory(), "peer.sdf") + "'";
        private readonly EventsTable _eventsTable;
        private readonly SqlCeDatabaseTableManager _jobsManager;
        private readonly SqlCeDatabaseTableManager _jobStatusManager;
        private readonly PrintManagerEndpoint _endpoint;

        public PeerPropagationTests()
        {
            ClusterHelper.InitializeCluster();
            // The events table takes events from the global router, so a new router is installed
            // before the table is built.
            MaestroService.globalEventRouter = new EventRouter();
            _eventsTable = new EventsTable();
            _jobsManager = OpenManager(new NetworkDataSet().Jobs, MaestroService.SyntaxSelectJobs, MaestroService.SyntaxCreateJobs);
            _jobStatusManager = OpenManager(new NetworkDataSet().JobStatus, MaestroService.SyntaxSelectJobStatus, MaestroService.SyntaxCreateJobStatus);
            _endpoint = new PrintManagerEndpoint(_eventsTable, _jobsManager, _jobStatusManager);
            _endpoint.Publish();
        }

        public void Dispose()
        {
            _endpoint.Unpublish();
            _eventsTable.Dispose();
            _jobsManager.Dispose();
            _jobStatusManager.Dispose();
            File.Delete(ClusterHelper.PeerCachePath);
        }

        private SqlCeDatabaseTableManager OpenManager(System.Data.DataTable table, string select, string create)
        {
            SqlCeDatabaseTableManager manager = new SqlCeDatabaseTableManager(new DatabaseTableParamters(table, null, select, create));
            manager.SetDatabaseConnection(_connectionString);
            return manager;
        }

        /// <summary>
        /// Each argument becomes one line of the peer cache, naming one peer. The directory is
        /// created first because the path may sit under a folder that does not yet exist.
        /// </summary>
        private static void WritePeers(params string[] peers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ClusterHelper.PeerCachePath));
            File.WriteAllLines(ClusterHelper.PeerCachePath, peers);
        }

        // Queues two jobs with their status rows, and waits until the peer's endpoint has saved them.
        private void PropagateTwoJobs()
        {
            NetworkDataSet nds = new NetworkDataSet();
            TestSupport.AddJob(nds, "{J1}", "report.pdf", 10);
            TestSupport.AddJobStatus(nds, "{J1}", "Printing", 10);
            TestSupport.AddJob(nds, "{J2}", "letter.doc", 10);
            TestSupport.AddJobStatus(nds, "{J2}", "Spooling", 10);

            // Propagation can finish after QueueDataToPropagate returns, so the test polls for the
            // result and shuts the propagator down in finally even when the wait fails.
            PeerDataPropagator propagator = new PeerDataPropagator();
            try
            {
                propagator.QueueDataToPropagate(new UpdateNetworkDataSetParameters(nds, NetworkDataType.DatabaseTables, new Hashtable()));

                PrintManagerProxy client = new PrintManagerProxy("localhost", PrintManagerProxy.UserCredentials.LoggedInUser, false);
                // WaitFor polls for up to five seconds until the endpoint reports both status
                // rows.
                Assert.True(TestSupport.WaitFor(() =>
                    client.GetNetworkDataSet(NetworkDataType.DatabaseTables, null).JobStatus.Count == 2));
            }
            finally
            {
                propagator.Shutdown();
            }

            // Opening new managers over the same file reads back what the endpoint saved, so this
            // checks the file rather than the endpoint's memory.
            NetworkDataSet saved = new NetworkDataSet();
            using (OpenManager(saved.Jobs, MaestroService.SyntaxSelectJobs, MaestroService.SyntaxCreateJobs))
            using (OpenManager(saved.JobStatus, MaestroService.SyntaxSelectJobStatus, MaestroService.SyntaxCreateJobStatus))
            {
                Assert.Equal(2, saved.Jobs.Rows.Count);
                Assert.Equal("Spooling", saved.JobStatus.FindByJobGuid("{J2}").Status);
            }
        }

        [Fact]
        public void QueuedJobsReachThePeerAndAreSaved()
        {
            WritePeers("localhost");
            PropagateTwoJobs();
        }

        [Fact]
        public void RoutedEventsReachAClientWithTheReplysStamp()
        {
            MaestroService.globalEventRouter.RouteEvent(new EventData
            {
                Message = "paper out", MessageID = "7", CategoryID = 1, SeverityID = 2,
                ComputerName = "PC1", PrinterName = "printer", Xml = "<Event />"
            });

            // No filter is given, so the reply holds the routed event and carries the Events
            // last-updated stamp.
            NetworkDataSet nds = new PrintManagerProxy("localhost", PrintManagerProxy.UserCredentials.LoggedInUser, false)
                .GetNetworkDataSet(NetworkDataType.Events, null);

            Assert.Equal("paper out", ((NetworkDataSet.EventsRow)nds.Events.Rows[0]).Message);
            Assert.True(nds.ExtendedProperties.ContainsKey(NetworkDataSet.LastUpdatedTimeUtcKey("Events")));
        }

        [Fact]
        public void AnUnreachablePeerIsTracedAndTheNextPeerStillGetsTheData()
        {
            // Port 1 on localhost is expected to fail, so an error is traced naming that peer. The
            // data still reaches the second peer, which the shared helper's wait confirms.
            WritePeers("localhost:1", "localhost");
            using (TraceCapture trace = new TraceCapture(TraceLevel.Error))
            {
                PropagateTwoJobs();
                Assert.Contains("PeerDataPropagator.PropagateData    Peer: localhost:1", trace.Text);
            }
        }
    }
}
