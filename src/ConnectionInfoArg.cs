/*
 * Carries one database connection change to event handlers: the plain connection string and its
 * type parsed from the stored value, the encrypted form it came from, and the settings version it
 * belongs to.
 */
using System;

namespace Maestro.Service
{
    class ConnectionInfoArg : EventArgs
    {
        private string _connectionString;
        private DBConnectionType _connectionType;
        private string _encryptedConnectionString;
        private int _settingsVersion;

        /// <summary>
        /// Values are set once here and exposed only through read-only properties, so an instance
        /// cannot change after construction.
        /// </summary>
        public ConnectionInfoArg(string connString, DBConnectionType connType, string encryptedConnString, int settingsVersion)
        {
            _connectionString = connString;
            _connectionType = connType;
            _encryptedConnectionString = encryptedConnString;
            _settingsVersion = settingsVersion;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public DBConnectionType ConnectionType
        {
            get { return _connectionType; }
        }

        public string EncryptedConnectionString
        {
            get { return _encryptedConnectionString; }
        }

        public int SettingsVersion
        {
            get { return _settingsVersion; }
        }
    }
}
