using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;

using Microsoft.Win32;

using Seagull.Framework.Utility;

using Maestro.Library.Networking;
using EventSystem.Router;

namespace Maestro.Service
{
    /// <summary>
    /// The Windows service: OnStart joins the parts, OnStop saves the settings and releases them.
    /// </summary>
    public class MaestroService : ServiceBase
    {
        private const double _clusterCheckInterval = 60000;   // 60 x 1000 ms = 1 min

        internal const string SyntaxSelectJobs = "SELECT * FROM Jobs";
        internal const string SyntaxCreateJobs =
            "CREATE TABLE Jobs (JobGuid nvarchar(40) NOT NULL PRIMARY KEY, ComputerName nvarchar(4000), " +
            "ComputerGuid nvarchar(40), PrinterName nvarchar(4000), PrinterGuid nvarchar(40), SpoolerID int, " +
            "DocumentName nvarchar(4000), MachineName nvarchar(4000), UserName nvarchar(4000), SubmittedTime datetime, " +
            "SchedulePriority int, ScheduleStartTime int, ScheduleUntilTime int, DataType nvarchar(4000), " +
            "NotifyUser nvarchar(4000), PrintProcessor nvarchar(4000), LastUpdatedTicks bigint)";
        internal const string SyntaxSelectJobStatus = "SELECT * FROM JobStatus";
        internal const string SyntaxCreateJobStatus =
            "CREATE TABLE JobStatus (JobGuid nvarchar(40) NOT NULL PRIMARY KEY, Size bigint, PagesTotal bigint, " +
            "PagesPrinted bigint, Status nvarchar(4000), StatusFlags bigint, Errors int, Warnings int, Finalized bit, " +
            "LastUpdatedTicks bigint)";

        public static TraceSwitch TraceLevelSwitch = new TraceSwitch("TraceLevelSwitch", "Trace level of the service");
        public static readonly string ComputerName = Environment.MachineName;
        public static readonly string ComputerGuid = LoadComputerGuid();
        public static EventRouter globalEventRouter;

        private MaestroSettings _settings;
        private EventsTable _eventsTable;
        private PeerDataPropagator _peerDataPropagator;
        private NetworkDataSet _serviceDataSet;
        private SqlCeDatabaseTableManager _jobsTableManager;
        private SqlCeDatabaseTableManager _jobStatusTableManager;
        private PrintManagerEndpoint _endpoint;
        private Timer _clusterTimer;

        public MaestroService()
        {
            ServiceName = "MaestroService";
        }

        /// <summary>
        /// /stop stops the installed service and /restart stops and starts it; with no argument
        /// the service runs.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "/stop" || args[0] == "/restart"))
            {
                try
                {
                    using (ServiceController controller = new ServiceController("MaestroService"))
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                        if (args[0] == "/restart")
                        {
                            controller.Start();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (TraceLevelSwitch.TraceError)
                    {
                        Trace.TraceError("MaestroService.Main  {0} failed.  Exception message: {1}\n", args[0], ex.Message);
                    }
                    return 1;
                }
                return 0;
            }

            ServiceBase.Run(new MaestroService());
            return 0;
        }

        /// <summary>
        /// The peers named in the peer cache file, one to a line, without this computer.
        /// </summary>
        public static StringCollection GetActivePeers(PeerIdentifierType peerIdentifierType)
        {
            StringCollection peers = new StringCollection();
            if (File.Exists(ClusterHelper.PeerCachePath))
            {
                foreach (string line in File.ReadAllLines(ClusterHelper.PeerCachePath))
                {
                    string peer = line.Trim();
                    if (peer.Length > 0 && !String.Equals(peer, ComputerName, StringComparison.OrdinalIgnoreCase))
                    {
                        peers.Add(peer);
                    }
                }
            }
            return peers;
        }

        protected override void OnStart(string[] args)
        {
            ClusterHelper.InitializeCluster();
            PerformancePublisher.Instance.Start();

            _settings = new MaestroSettings();
            _settings.OnDatabaseConnectionChange += new MaestroSettings.DatabaseConnectionChangeHandler(OnDatabaseConnectionChange);

            globalEventRouter = new EventRouter();
            _eventsTable = new EventsTable();
            _peerDataPropagator = new PeerDataPropagator();

            _serviceDataSet = new NetworkDataSet();
            _jobsTableManager = new SqlCeDatabaseTableManager(
                new DatabaseTableParamters(_serviceDataSet.Jobs, null, SyntaxSelectJobs, SyntaxCreateJobs));
            _jobStatusTableManager = new SqlCeDatabaseTableManager(
                new DatabaseTableParamters(_serviceDataSet.JobStatus, null, SyntaxSelectJobStatus, SyntaxCreateJobStatus));

            string dbConnString;
            if (_settings.GetDatabaseConnectionString(out dbConnString) == DBConnectionType.SQLConnection_Local)
            {
                _jobsTableManager.SetDatabaseConnection(dbConnString);
                _jobStatusTableManager.SetDatabaseConnection(dbConnString);
            }

            _endpoint = new PrintManagerEndpoint(_eventsTable, _jobsTableManager, _jobStatusTableManager);
            _endpoint.Publish();

            _clusterTimer = new Timer(_clusterCheckInterval);
            _clusterTimer.Elapsed += new ElapsedEventHandler(OnClusterTimer);
            _clusterTimer.AutoReset = true;
            _clusterTimer.Enabled = true;

            if (TraceLevelSwitch.TraceInfo)
            {
                Trace.TraceInformation("MaestroService.OnStart  Service started on {0}.\n", ComputerName);
            }
        }

        protected override void OnStop()
        {
            _clusterTimer.Dispose();
            _endpoint.Unpublish();

            _peerDataPropagator.Shutdown();
            _eventsTable.Dispose();
            _jobsTableManager.Dispose();
            _jobStatusTableManager.Dispose();

            _settings.Shutdown();
            PerformancePublisher.Instance.Stop();
            ClusterHelper.FreeCluster();

            if (TraceLevelSwitch.TraceInfo)
            {
                Trace.TraceInformation("MaestroService.OnStop  Service stopped.\n");
            }
        }

        private void OnDatabaseConnectionChange(object settingsObject, ConnectionInfoArg connectionInfo)
        {
            if (connectionInfo.ConnectionType == DBConnectionType.SQLConnection_Local)
            {
                _jobsTableManager.SetDatabaseConnection(connectionInfo.ConnectionString);
                _jobStatusTableManager.SetDatabaseConnection(connectionInfo.ConnectionString);
            }
        }

        private void OnClusterTimer(object source, ElapsedEventArgs eventArgs)
        {
            ClusterHelper.CheckForClusterOnline();
        }

        /// <summary>
        /// This computer's guid, made once and kept in the registry settings.
        /// </summary>
        private static string LoadComputerGuid()
        {
            string computerGuid = Guid.NewGuid().ToString("B");
            try
            {
                using (RegistryKey key = RegistryUtility.CreateKey(Storage.Registry.RootName, "Root:Settings"))
                {
                    string storedGuid = RegistryUtility.GetString(key, "Computer Guid", null);
                    if (storedGuid != null)
                    {
                        computerGuid = storedGuid;
                    }
                    else
                    {
                        key.SetValue("Computer Guid", computerGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                if (TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("MaestroService.LoadComputerGuid  Exception message: {0}\n", ex.Message);
                }
            }
            return computerGuid;
        }
    }
}
