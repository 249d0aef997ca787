/*
 * Tests MaestroSettings, which keeps a database connection string and a settings version in the
 * registry. A peer's connection is applied only when its version wins, a local edit raises the
 * version and is saved, and subscribers are told of each change. Each test clears the settings key
 * first, so settings start at version 0 with the local connection.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Maestro.Service.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The local: prefix carries a plain connection string, while the SQL and oledb forms in
        /// the parsing test carry encrypted text after Connection=.
        /// </summary>
        private const string FirstConnection = "local:Data Source='/tmp/first.sdf'";
        private const string SecondConnection = "local:Data Source='/tmp/second.sdf'";

        // Settings as on a computer where the service has never run: version 0, local database.
        private static MaestroSettings NewSettings()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Storage.Registry.RootName + @"\Settings", false);
            return new MaestroSettings();
        }

        private static void AssertConnection(MaestroSettings settings, string expectedConnection, int expectedVersion)
        {
            string connection;
            int version;
            settings.GetDatabaseConnection(out connection, out version);
            Assert.Equal(expectedConnection, connection);
            Assert.Equal(expectedVersion, version);
        }

        [Fact]
        public void APeerConnectionIsAppliedByVersion()
        {
            MaestroSettings settings = NewSettings();
            AssertConnection(settings, Storage.LocalConnectionString, 0);

            settings.SetDatabaseConnection("PEER", FirstConnection, 2);
            AssertConnection(settings, FirstConnection, 2);

            // A lower version is ignored even though it arrives later.
            settings.SetDatabaseConnection("PEER", SecondConnection, 1);
            AssertConnection(settings, FirstConnection, 2);

            // Equal versions: the lower-sorting computer name wins.
            settings.SetDatabaseConnection(MaestroService.ComputerName + "z", SecondConnection, 2);
            AssertConnection(settings, FirstConnection, 2);
            settings.SetDatabaseConnection("", SecondConnection, 2);
            AssertConnection(settings, SecondConnection, 2);
        }

        [Fact]
        public void ALocalEditBumpsTheVersionAndIsSaved()
        {
            MaestroSettings settings = NewSettings();
            settings.SetDatabaseConnection("PEER", FirstConnection, 4);

            // The local edit takes the stored version 4 plus one. A new MaestroSettings reads 5
            // back, which shows the value was written to the registry.
            settings.LocalUpdateDatabaseConnection(SecondConnection);

            AssertConnection(new MaestroSettings(), SecondConnection, 5);
        }

        [Fact]
        public void ConnectionStringsAreParsedAndDecrypted()
        {
            string connString;
            Assert.Equal(DBConnectionType.SQLConnection_Local, MaestroSettings.ParseEncryptedConnectionString(FirstConnection, out connString));
            Assert.Equal("Data Source='/tmp/first.sdf'", connString);

            // The prefix before the colon picks the connection type, and the text after
            // Connection= is decrypted back to the plain string.
            Assert.Equal(DBConnectionType.SQLConnection_DedicatedServer,
                MaestroSettings.ParseEncryptedConnectionString("SQL:Connection=" + TestSupport.Encrypt("Server=db1;Database=jobs"), out connString));
            Assert.Equal("Server=db1;Database=jobs", connString);

            Assert.Equal(DBConnectionType.OLEDBConnection,
                MaestroSettings.ParseEncryptedConnectionString("oledb:Connection=" + TestSupport.Encrypt("Provider=x"), out connString));
            Assert.Equal("Provider=x", connString);

            // Input with no colon parses as Invalid and yields an empty connection string.
            Assert.Equal(DBConnectionType.Invalid, MaestroSettings.ParseEncryptedConnectionString("no colon", out connString));
            Assert.Equal("", connString);
        }

        [Fact]
        public void SubscribersReceiveTheDecryptedConnection()
        {
            MaestroSettings settings = NewSettings();
            ConnectionInfoArg received = null;
            ManualResetEvent receivedEvent = new ManualResetEvent(false);
            // The handler signals an event, and the test waits up to five seconds for it, so the
            // notification may arrive on another thread.
            settings.OnDatabaseConnectionChange += delegate (object sender, ConnectionInfoArg connectionInfo)
            {
                received = connectionInfo;
                receivedEvent.Set();
            };

            string encrypted = "SQL:Connection=" + TestSupport.Encrypt("Server=db2");
            settings.LocalUpdateDatabaseConnection(encrypted);

            Assert.True(receivedEvent.WaitOne(5000));
            Assert.Equal("Server=db2", received.ConnectionString);
            Assert.Equal(DBConnectionType.SQLConnection_DedicatedServer, received.ConnectionType);
            Assert.Equal(encrypted, received.EncryptedConnectionString);
            // A first local edit on fresh settings raises version 0 to 1. Subscribers get the
            // decrypted string, its type and the original encrypted text.
            Assert.Equal(1, received.SettingsVersion);
        }
    }
}
