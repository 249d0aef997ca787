/*
 * Stores and serves one data table in a local SQL Server Compact database file and merges rows
 * sent by peers into it. The SqlCe connection, adapter and command builder it supplies are what
 * the base manager works through. MergePeerData accepts only rows that are new or carry a later
 * LastUpdatedTicks, writes them into the shared in-memory table under the writer lock, copies each
 * one into _peerUpdatedTable and then saves. A buffered GetData call with a since time appends
 * those copied rows to the outgoing dataset and empties the buffer, so each merged row is handed
 * out once. InitializeDatabaseConnection clears that buffer, reads the file path from the
 * connection string, creates the file and table if needed, then loads the data.
 */
#region NameSpaces

using System;
using System.Data;
using System.ServiceProcess;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Data.Common;
using System.Threading;
using Maestro.Library;
using Maestro.Library.Networking;
using System.Data.SqlServerCe;

#endregion NameSpaces

namespace Maestro.Service {
    internal class SqlCeDatabaseTableManager : DatabaseTableManager
    {
        #region Member Variables

        /// <summary>
        /// Same columns as the managed table but its own rows: the peer rows accepted since the
        /// last buffered GetData. Every read or write of it locks on the table itself, because
        /// MergePeerData and GetData can run on different threads.
        /// </summary>
        private DataTable _peerUpdatedTable;

        #endregion Member Variables

        #region Constructors

        public SqlCeDatabaseTableManager(DatabaseTableParamters dbTableParameters)
            : base(dbTableParameters)
        {
            // Clone copies the schema and not the rows, so the buffer starts empty and takes the
            // same ItemArray layout as the managed table.
            _peerUpdatedTable = _dbTableParameters.dataTable.Clone();
        }

        #endregion Constructors

        #region Public Members

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override DbConnection CreateDbConnection(string connString)
        {
            return new SqlCeConnection(connString);
        }

        protected override DbDataAdapter CreateDbDataAdapter(DbCommand dbCommand)
        {
            // The command must be a SqlCeCommand; any other DbCommand becomes null through the as
            // cast.
            return new SqlCeDataAdapter(dbCommand as SqlCeCommand);
        }

        protected override DbCommandBuilder CreateDbCommandBuilder(DbDataAdapter dbDataAdapter)
        {
            return new SqlCeCommandBuilder(dbDataAdapter as SqlCeDataAdapter);
        }

        public override void GetData(NetworkDataSet nds, Hashtable filterProperties)
        {
            try
            {
                // The base read fills nds first; buffered peer rows are then added on top of that
                // result.
                base.GetData(nds, filterProperties);

                long sinceTicks;

                // With no since time, sinceTicks stays 0, which skips the peer-buffer step below.
                if ((filterProperties != null) && filterProperties.ContainsKey(DatabaseTableManager.SinceTimeKey))
                {
                    DateTime sinceTime = (DateTime)filterProperties[DatabaseTableManager.SinceTimeKey];
                    sinceTicks = sinceTime.Ticks;
                }
                else
                {
                    sinceTicks = 0;
                }

                bool fromBuffer = false;
                if ((filterProperties != null) && filterProperties.Contains("fromNetworkDataSetBuffer"))
                {
                    fromBuffer = (bool)filterProperties["fromNetworkDataSetBuffer"];
                }

                // Only buffer-driven reads with a since time drain the peer rows; a full read
                // leaves them queued for a later buffered call.
                if (fromBuffer && (sinceTicks > 0))
                {
                    // Add all data from the peer update table
                    lock (_peerUpdatedTable)
                    {
                        if (_peerUpdatedTable.Rows.Count > 0)
                        {
                            foreach (DataRow dataRow in _peerUpdatedTable.Rows)
                            {
                                // When the table has a primary key, LoadDataRow updates a row
                                // already returned by the base read instead of adding a second
                                // one.
                                nds.Tables[_dbTableParameters.TableName].LoadDataRow(dataRow.ItemArray, LoadOption.PreserveChanges);
                            }
                        }

                        // Emptied while still holding the lock, so a row merged at the same moment
                        // waits and goes out with the next buffered call instead of being lost.
                        _peerUpdatedTable.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and swallowed, so the caller can get an nds that is only
                // partly filled.
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("SqlCeDatabaseTableManager.GetData   Exception message: {0}\n", ex.Message);
                }
            }
        }

        public override bool IsLocalDatabase()
        {
            return true;
        }

        public override void MergePeerData(NetworkDataSet nds)
        {
            try
            {
                // If nds has no table of this name, the null table fails on the next line and the
                // outer catch only traces it.
                DataTable dataTable = nds.Tables[_dbTableParameters.TableName];

                if (dataTable.Rows.Count > 0)
                {
                    bool updateLocalDatabase = false;

                    // Taken before the try so that ReleaseWriterLock in the finally runs only
                    // after the lock has really been acquired; the wait is bounded at 5000 ms.
                    _dataTableLock.AcquireWriterLock(5000);
                    try
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            DataRow dataRowAffected = null;

                            // Check if it is already in the table
                            string filter = GenerateSearchFilterExpression(dataRow);

                            // The filter from GenerateSearchFilterExpression is meant to find the
                            // local copy of the same record; only the first match is compared and
                            // overwritten.
                            DataRow[] foundRows = _dbTableParameters.dataTable.Select(filter);

                            if ((foundRows != null) && (foundRows.Length > 0))
                            {
                                // If it was already in the table check if the last updated time is later than
                                // what the existing time is
                                long localLastUpdatedTicks = (long)foundRows[0]["LastUpdatedTicks"];
                                long dataRowLastUpdatedTicks = (long)dataRow["LastUpdatedTicks"];

                                // Last writer wins: local 100 and incoming 150 overwrites the row,
                                // while an incoming 100 or 90 is ignored. An ignored row leaves
                                // dataRowAffected null, so data that is already known is not
                                // buffered and passed on again.
                                if (localLastUpdatedTicks < dataRowLastUpdatedTicks)
                                {
                                    updateLocalDatabase = true;
                                    // Assigning ItemArray replaces every column in place,
                                    // LastUpdatedTicks included, so the next comparison uses the
                                    // peer's time.
                                    foundRows[0].ItemArray = dataRow.ItemArray;
                                    // The insert branch buffers newRow instead; both rows carry
                                    // the same values, so the buffer receives the same data either
                                    // way.
                                    dataRowAffected = dataRow;
                                }
                            }

                            else
                            {
                                updateLocalDatabase = true;
                                var newRow = _dbTableParameters.dataTable.NewRow();
                                newRow.ItemArray = dataRow.ItemArray;
                                _dbTableParameters.dataTable.Rows.Add(newRow);
                                dataRowAffected = newRow;
                            }

                            // If we processed this data, then it needs to be added to the 
                            // peer data queue.
                            if (dataRowAffected != null)
                            {
                                lock (_peerUpdatedTable)
                                {
                                    // OverwriteChanges means that a record merged twice before the
                                    // buffer is drained replaces its earlier buffered copy, when
                                    // the buffer has a primary key.
                                    _peerUpdatedTable.LoadDataRow(dataRowAffected.ItemArray, LoadOption.OverwriteChanges);
                                }
                            }
                        }
                    }
                    finally
                    {
                        _dataTableLock.ReleaseWriterLock();
                    }

                    // Saving happens only after the writer lock is released, and only if at least
                    // one row was inserted or overwritten.
                    if (updateLocalDatabase)
                    {
                        SaveDatabase();
                    }
                }
            }
            catch (Exception ex)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("SqlCeDatabaseTableManager.MergePeerData   Exception message: {0}\n", ex.Message);
                }
            }
        }

        #endregion Public Members

        #region  Private Members

        protected override void InitializeDatabaseConnection()
        {
            // Without this, rows buffered for an earlier connection would still be handed out
            // after re-initialisation.
            _peerUpdatedTable.Clear();

            // read the data source value from the database conn string
            string filePath = null;
            // For example, "Data Source='db.sdf';Max Database Size=256" yields the item "Data
            // Source='db.sdf'", which splits on '=' into two parts; the single quotes are then
            // trimmed, leaving db.sdf.
            string[] splitConnString = _dbConnectionString.Split(';');
            try
            {
                foreach (string item in splitConnString)
                {
                    if (item.Contains("Data Source"))
                    {
                        string[] splitItem = item.Split('=');
                        // A value that itself contains '=' gives more than two parts; the search
                        // then stops with filePath still null.
                        if (2 != splitItem.Length)
                            break;

                        filePath = splitItem[1].Trim('\'');
                        break;
                    }
                }

                // When no usable Data Source is found, nothing is created or loaded and no error
                // is traced.
                if (null != filePath)
                {
                    SetupDataTableConnection(filePath);
                    LoadDataFromDatabase();
                }
            }
            catch (Exception e)
            {
                if (MaestroService.TraceLevelSwitch.TraceError)
                {
                    Trace.TraceError("SqlCeDatabaseTableManager.InitializeDatabaseConnection   Database initialization failed due to '{0}'.\n", e.Message);
                }
            }
            finally
            {
                // Closes a connection left open when setup or loading threw part way through.
                if (_dbConnection.State == ConnectionState.Open)
                    _dbConnection.Close();
            }
        }

        private void SetupDataTableConnection(string filePath)
        {
            // The lock is static and shared by all managers, so two tables in the same file cannot
            // both try to create it at once.
            lock (DatabaseTableManager._dbCreationSyncObject)
            {
                if (!File.Exists(filePath))
                    // DB doesn't exist. create it.
                {
                    FileInfo fi = new FileInfo(filePath);
                    DirectoryInfo di = new DirectoryInfo(fi.DirectoryName);
                    if (!di.Exists)
                    {
                        di.Create();
                    }

                    // The engine gets the full connection string, so the new file is the one Data
                    // Source names, with the same connection options.
                    using (SqlCeEngine engine = new SqlCeEngine(_dbConnectionString))
                    {
                        engine.CreateDatabase();
                    }
                }

                using (SqlCeCommand sqlCommand = _dbConnection.CreateCommand() as SqlCeCommand)
                {
                    sqlCommand.CommandText = _syntaxTableExistsCommand;
                    sqlCommand.Parameters.AddWithValue("@tableName", _dbTableParameters.TableName);
                    _dbConnection.Open();

                    // The existence query must return an Int32 count; any other scalar type makes
                    // this cast throw into the caller's catch.
                    int exists = (int)sqlCommand.ExecuteScalar();
                    if (exists == 0)  // table does not exist, create it
                    {
                        sqlCommand.CommandText = _dbTableParameters.SyntaxTableSchema;
                        sqlCommand.ExecuteNonQuery();

                        _dbConnection.Close();
                    }
                    else // table exists, try to modify the schema
                    {
                        // Closed before the schema update, which is handed the connection to use
                        // itself.
                        _dbConnection.Close();

                        // Find out if we need to add columns
                        using (SqlCeDataAdapter dbDataAdapter = new SqlCeDataAdapter())
                        {
                            DatabaseSchema.UpdateDatabaseTableSchema(_dbConnection, dbDataAdapter, _dbTableParameters.dataTable);
                        }
                    }
                }
            }
        }

        #endregion Private Members
    }
}
