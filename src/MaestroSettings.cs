/*
 * Keeps an encrypted database connection string and its version number in static fields that every
 * instance shares. The constructor loads both from the registry, and Shutdown writes them back.
 * Updates from another computer arrive through SetDatabaseConnection and are accepted or rejected
 * by version, with ties broken by computer name. Changes made on this computer go through
 * LocalUpdateDatabaseConnection, which raises the version. Each accepted change is saved and then
 * sent asynchronously to subscribers, after the value's prefix has been parsed into a connection
 * type and the SQL or OleDB part decrypted.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using EventSystem;

namespace Maestro.Service
{
    internal class MaestroSettings
    {
        /// <summary>
        /// This lock guards the connection string and version, so they are always read and written
        /// together as one pair.
        /// </summary>
        private static object _connetionStringSyncObject = new object();
        private static string _encryptedConnectionString;
        /// <summary>
        /// Held for the whole of Save so that registry writes from different threads don't
        /// interleave.
        /// </summary>
        private static object _registryMonitor = new object();
        private static int _settingsVersion = 0;

        public MaestroSettings()
        {
            // load
            Load();
        }

        public void Shutdown()
        {
            // save
            Save();
        }

        /// <summary>
        /// Hands out the stored value still encrypted, together with its version, both taken under
        /// the lock.
        /// </summary>
        public void GetDatabaseConnection(out string databaseConnection, out int settingsVersion)
        {
            lock (_connetionStringSyncObject)
            {
                databaseConnection = _encryptedConnectionString;
                settingsVersion = _settingsVersion;
            }
        }

        public void SetDatabaseConnection(
            string sourceComputerName,
            string encryptedConnectionString,
            int settingsVersion)
        {
            bool save = false;

            lock (_connetionStringSyncObject)
            {
                // Only a version not lower than the stored one is accepted, and only when the
                // string actually differs. Example: with version 5 stored, an incoming 4 is
                // ignored, and an incoming 6 is taken whichever computer sent it.
                if (settingsVersion >= _settingsVersion &&
                    _encryptedConnectionString != encryptedConnectionString)
                {
                    bool doUpdate = true;

                    // do a sanity check if versions are the same - favor the lower-sorting computer name
                    if (settingsVersion == _settingsVersion && sourceComputerName != MaestroService.ComputerName)
                        doUpdate = MaestroService.ComputerName.CompareTo(sourceComputerName) >= 0;

                    if (doUpdate)
                    {
                        if (MaestroService.TraceLevelSwitch.TraceInfo)
                            Trace.TraceInformation("MaestroSettings.SetDatabaseConnection   Updating DatabaseConnection   SettingsVersion: {0}\\n", settingsVersion);
                        _encryptedConnectionString = encryptedConnectionString;
                        _settingsVersion = settingsVersion;
                        save = true;
                    }
                }
            }

            // Saving and broadcasting happen after the lock is released. Save takes the same lock
            // itself and writes whatever values are current at that moment.
            if (save)
            {
                Save();

                BroadcastDatabaseConnectionChange(encryptedConnectionString, settingsVersion);
            }
        }

        /// <summary>
        /// A change made here raises the version by one, so 5 becomes 6. The new value then
        /// outranks any update that still carries the old version in SetDatabaseConnection.
        /// </summary>
        public void LocalUpdateDatabaseConnection(string encryptedConnectionString)
        {
            int settingsVersion = _settingsVersion;
            bool save = false;

            lock (_connetionStringSyncObject)
            {
                if (_encryptedConnectionString != encryptedConnectionString)
                {
                    _encryptedConnectionString = encryptedConnectionString;
                    settingsVersion = ++_settingsVersion;
                    save = true;
                }
            }

            if (save)
            {
                Save();

                BroadcastDatabaseConnectionChange(encryptedConnectionString, settingsVersion);
            }
        }

        /// <summary>
        /// Parses the stored value into its connection type and plain connection string; the format
        /// is described at ParseEncryptedConnectionString.
        /// </summary>
        internal DBConnectionType GetDatabaseConnectionString(out string dbConnString)
        {
            return ParseEncryptedConnectionString(_encryptedConnectionString, out dbConnString);
        }

        #region DatabaseConnectionChange event

        public delegate void DatabaseConnectionChangeHandler(object settingsObject, ConnectionInfoArg connectionInfo);
        public event DatabaseConnectionChangeHandler OnDatabaseConnectionChange;

        /// <summary>
        /// Nothing is sent when there are no subscribers or when the value parses as Invalid. Each
        /// handler is started with BeginInvoke, so it runs asynchronously and gets its own
        /// ConnectionInfoArg. This method returns without waiting for any handler.
        /// </summary>
        public void BroadcastDatabaseConnectionChange(string newEncryptedConnectionString, int newSettingsVersion)
        {
            if (OnDatabaseConnectionChange != null)
            {
                string dbConnString;
                DBConnectionType dbConnType = ParseEncryptedConnectionString(
                    newEncryptedConnectionString, out dbConnString);

                // If it's valid, dispatch it... otherwise, don't even bother
                if (dbConnType != DBConnectionType.Invalid)
                {
                    foreach (DatabaseConnectionChangeHandler handler in OnDatabaseConnectionChange.GetInvocationList())
                    {
                        handler.BeginInvoke(this, new ConnectionInfoArg(dbConnString,
                            dbConnType, newEncryptedConnectionString, newSettingsVersion), null, null);
                    }
                }
            }
        }

        #endregion

        // Basic settings stuff
        #region Basics

        private void Load()
        {
            try
            {
                // A missing key or value gives version 0 and the local connection string. Any
                // other failure is only traced.
                using (RegistryKey key = Seagull.Framework.Utility.RegistryUtility.OpenKeyReadOnly(Storage.Registry.RootName, "Root:Settings"))
                {
                    _settingsVersion = Seagull.Framework.Utility.RegistryUtility.GetInt(key, "Settings Version", 0);

                    _encryptedConnectionString = Seagull.Framework.Utility.RegistryUtility.GetString(key, "Database Connection", Storage.LocalConnectionString);
                    // A stored empty value is treated the same as a missing one.
                    if (_encryptedConnectionString.Length == 0)
                        _encryptedConnectionString = Storage.LocalConnectionString;
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                    Trace.TraceError("MaestroSettings.Load  Exception message: {0}\n", ex.Message);
            }
        }

        /// <summary>
        /// Takes the registry monitor first and the connection lock inside it, so the version and
        /// string written are a matching pair.
        /// </summary>
        private void Save()
        {
            try
            {
                Monitor.Enter(_registryMonitor);

                using (RegistryKey key = Seagull.Framework.Utility.RegistryUtility.CreateKey(Storage.Registry.RootName, "Root:Settings"))
                {
                    lock (_connetionStringSyncObject)
                    {
                        key.SetValue("Settings Version", _settingsVersion);
                        key.SetValue("Database Connection", _encryptedConnectionString);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, and the caller is not told.
                if(MaestroService.TraceLevelSwitch.TraceError)
                    Trace.TraceError("MaestroSettings.Save  Exception message: {0}\n", ex.Message);
            }
            finally
            {
                Monitor.Exit(_registryMonitor);
            }
        }

        #endregion

        // conversion methods
        #region Conversion

        internal static DBConnectionType ParseEncryptedConnectionString(string encryptedConnString, out string dbConnString)
        {
            // Returns Invalid with an empty string for null, for a value with no colon, for a
            // colon at the start, and for an unrecognised prefix. The prefix before the first
            // colon is compared case-insensitively.
            DBConnectionType dbConnType = DBConnectionType.Invalid;
            dbConnString = "";

            if (encryptedConnString != null)
            {
                int colonI = encryptedConnString.IndexOf(':');
                if (colonI > 0)
                {
                    bool needsDecryption = false;

                    string connType = encryptedConnString.Substring(0, colonI);

                    if (Utility.EqualInvariantCultureIgnoreCase(connType, "local"))
                    {
                        // Example: "local: Server=x " gives SQLConnection_Local and "Server=x".
                        // This part is used as written, without decryption.
                        dbConnType = DBConnectionType.SQLConnection_Local;
                        if (encryptedConnString.Length > colonI)
                            dbConnString = encryptedConnString.Substring(colonI + 1).Trim();
                    }
                    else if (Utility.EqualInvariantCultureIgnoreCase(connType, "SQL"))
                    {
                        dbConnType = DBConnectionType.SQLConnection_DedicatedServer;
                        needsDecryption = true;
                    }
                    else if (Utility.EqualInvariantCultureIgnoreCase(connType, "OleDB"))
                    {
                        dbConnType = DBConnectionType.OLEDBConnection;
                        needsDecryption = true;
                    }

                    if (needsDecryption)
                    {
                        // For SQL and OleDB, the encrypted part is everything after the first '='
                        // in the whole string, trimmed and then passed to Encryption.Decrypt. For
                        // example, "SQL:x=abc" decrypts "abc".
                        int equalsI = encryptedConnString.IndexOf('=');
                        if (encryptedConnString.Length > equalsI)
                        {
                            // get everything after the equalsI and trim
                            string encryptedPart = encryptedConnString.Substring(equalsI + 1).Trim();

                            // decrypt it
                            dbConnString = Encryption.Decrypt(encryptedPart);
                        }
                    }
                }
            }

            return dbConnType;
        }

        #endregion
    }
}
