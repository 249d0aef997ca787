/*
 * Runs the service in process through a subclass that exposes OnStart and OnStop. It checks what
 * one start and stop leave behind: the SQLite database with its two tables and the settings key in
 * the registry. It also checks how GetActivePeers reads the peer cache file.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Maestro.Library.Networking;
using Maestro.Service;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace Maestro.Service.Tests
{
    public class ServiceTests
    {
        private class InProcessService : MaestroService
        {
            public void StartInProcess() { OnStart(new string[0]); }
            public void StopInProcess() { OnStop(); }
        }

        [Fact]
        public void StartCreatesTheDatabaseAndStopSavesTheSettings()
        {
            // The database file and the settings key are removed first, so the test sees what a
            // first start creates.
            string databasePath = Path.Combine(Storage.Directory.ApplicationData, "LocalData.sdf");
            File.Delete(databasePath);
            Registry.LocalMachine.DeleteSubKeyTree(Storage.Registry.RootName + @"\Settings", false);

            InProcessService service = new InProcessService();
            service.StartInProcess();
            service.StopInProcess();

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + databasePath))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // Sorting by name puts JobStatus before Jobs, the two tables expected.
                command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read()); Assert.Equal("JobStatus", reader.GetString(0));
                    Assert.True(reader.Read()); Assert.Equal("Jobs", reader.GetString(0));
                }
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Storage.Registry.RootName + @"\Settings"))
            {
                Assert.Equal(Storage.LocalConnectionString, key.GetValue("Database Connection"));
                // A first run with no stored settings saves version 0 and the local connection
                // string.
                Assert.Equal(0, key.GetValue("Settings Version"));
            }
        }

        [Fact]
        public void ActivePeersComeFromThePeerCacheWithoutThisComputer()
        {
            ClusterHelper.InitializeCluster();
            Directory.CreateDirectory(Path.GetDirectoryName(ClusterHelper.PeerCachePath));
            // Blank and whitespace-only lines are skipped, names are trimmed, and this computer's
            // own name is left out. That leaves PEER1 and PEER2 in file order.
            File.WriteAllLines(ClusterHelper.PeerCachePath, new[] { "PEER1", "", "  ", MaestroService.ComputerName, " PEER2 " });
            try
            {
                StringCollection peers = MaestroService.GetActivePeers(PeerIdentifierType.byName);
                Assert.Equal(new[] { "PEER1", "PEER2" }, peers.Cast<string>().ToArray());
            }
            finally
            {
                File.Delete(ClusterHelper.PeerCachePath);
            }
            // Once the file is deleted, the call returns an empty collection.
            Assert.Empty(MaestroService.GetActivePeers(PeerIdentifierType.byName));
        }
    }
}
