/*
 * Checks SqlCeDatabaseTableManager against a SQLite file in a new temp directory for each test.
 * Setting the connection loads the table's existing rows into the DataTable the manager was given.
 * MergePeerData merges rows and saves them, and GetData can hand out rows buffered from peers.
 * Each test reads back what was saved by opening a second manager over a new NetworkDataSet, so
 * the first manager is disposed before that read.
 */
using System;
using System.Collections;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace Maestro.Service.Tests
{
    public class DatabaseTableManagerTests
    {
        /// <summary>
        /// The manager takes this quoted Data Source form; the column test strips the prefix and
        /// the quotes to reach the raw file path.
        /// </summary>
        private readonly string _connectionString =
            "Data Source='" + Path.Combine(TestSupport.NewTempDirectory(), "tables.sdf") + "'";

        // A manager for a JobStatus table, as the service creates one.
        private SqlCeDatabaseTableManager OpenJobStatusManager(NetworkDataSet nds)
        {
            SqlCeDatabaseTableManager manager = new SqlCeDatabaseTableManager(new DatabaseTableParamters(
                nds.JobStatus, null, MaestroService.SyntaxSelectJobStatus, MaestroService.SyntaxCreateJobStatus));
            manager.SetDatabaseConnection(_connectionString);
            return manager;
        }

        [Fact]
        public void MergePeerDataKeepsTheNewestRowAndSaves()
        {
            using (SqlCeDatabaseTableManager manager = OpenJobStatusManager(new NetworkDataSet()))
            {
                NetworkDataSet first = new NetworkDataSet();
                TestSupport.AddJobStatus(first, "{A}", "local A", 100);
                TestSupport.AddJobStatus(first, "{B}", "local B", 200);
                TestSupport.AddJobStatus(first, "{C}", "local C", 300);
                // The first merge seeds the table with ticks 100, 200 and 300 for rows A, B and C.
                manager.MergePeerData(first);

                NetworkDataSet peer = new NetworkDataSet();
                TestSupport.AddJobStatus(peer, "{A}", "peer A", 150);
                TestSupport.AddJobStatus(peer, "{B}", "peer B", 200);
                TestSupport.AddJobStatus(peer, "{C}", "peer C", 250);
                TestSupport.AddJobStatus(peer, "{D}", "peer D", 50);
                // The row with the larger LastUpdatedTicks is kept. A goes to the peer (150 over
                // 100), B stays local on a tie at 200, C stays local (300 over 250), and D is new,
                // so four rows result.
                manager.MergePeerData(peer);
            }

            NetworkDataSet loaded = new NetworkDataSet();
            using (OpenJobStatusManager(loaded))
            {
                Assert.Equal(4, loaded.JobStatus.Count);
                Assert.Equal("peer A", loaded.JobStatus.FindByJobGuid("{A}").Status);
                Assert.Equal("local B", loaded.JobStatus.FindByJobGuid("{B}").Status);
                Assert.Equal("local C", loaded.JobStatus.FindByJobGuid("{C}").Status);
                Assert.Equal("peer D", loaded.JobStatus.FindByJobGuid("{D}").Status);
                Assert.Equal(150L, loaded.JobStatus.FindByJobGuid("{A}").LastUpdatedTicks);
            }
        }

        [Fact]
        public void GetDataHandsOutTheBufferedPeerRowsOnce()
        {
            using (SqlCeDatabaseTableManager manager = OpenJobStatusManager(new NetworkDataSet()))
            {
                NetworkDataSet peer = new NetworkDataSet();
                TestSupport.AddJobStatus(peer, "{A}", "peer A", 50);
                manager.MergePeerData(peer);

                // The filter asks for rows from the peer buffer instead of the table. The since
                // time is now, yet the peer row with ticks 50 still comes back on the first call,
                // and the second call returns none.
                Hashtable filter = new Hashtable();
                filter[DatabaseTableManager.SinceTimeKey] = DateTime.UtcNow;
                filter["fromNetworkDataSetBuffer"] = true;

                NetworkDataSet firstReply = new NetworkDataSet();
                manager.GetData(firstReply, filter);
                Assert.Equal("peer A", firstReply.JobStatus.FindByJobGuid("{A}").Status);

                NetworkDataSet secondReply = new NetworkDataSet();
                manager.GetData(secondReply, filter);
                Assert.Equal(0, secondReply.JobStatus.Count);
            }
        }

        [Fact]
        public void AnExistingTableGetsTheColumnsItLacks()
        {
            string path = _connectionString.Substring("Data Source='".Length).TrimEnd('\'');
            // Builds an older JobStatus table with only three columns and one row before any
            // manager opens the file.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "CREATE TABLE JobStatus (JobGuid nvarchar(40) NOT NULL PRIMARY KEY, Status nvarchar(4000), LastUpdatedTicks bigint)";
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO JobStatus (JobGuid, Status, LastUpdatedTicks) VALUES ('{A}', 'old', 1)";
                command.ExecuteNonQuery();
            }

            NetworkDataSet nds = new NetworkDataSet();
            using (OpenJobStatusManager(nds))
            {
                // The old row must still load, and opening the manager must add the columns the
                // table lacks. Finalized and PagesPrinted are counted as evidence.
                Assert.Equal("old", nds.JobStatus.FindByJobGuid("{A}").Status);
            }

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('JobStatus') WHERE name IN ('Finalized', 'PagesPrinted')";
                Assert.Equal(2L, command.ExecuteScalar());
            }
        }
    }
}
