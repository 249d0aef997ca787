// Stand-in for SQL Server Compact (System.Data.SqlServerCe): a working replacement that hands on
// to SQLite through Mono.Data.Sqlite. The Data Source file of the connection string is the SQLite
// database file. INFORMATION_SCHEMA.TABLES and INFORMATION_SCHEMA.COLUMNS in the SQL that callers
// send are mapped onto SQLite's catalog, and COUNT comes back as Int32, as in SQL Server Compact.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Creates the database file; fails if it exists.
        /// </summary>
        public void CreateDatabase()
        {
            string path = DataSource(_connectionString);
            // An existing file raises IOException here, where SQL Server Compact raises
            // SqlCeException.
            if (File.Exists(path))
                throw new IOException("The database file already exists: " + path);
            SqliteConnection.CreateFile(path);
        }

        /// <summary>
        /// Holds nothing to release; the callers dispose it as they would the real engine.
        /// </summary>
        public void Dispose()
        {
        }

        internal static string DataSource(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            return ((string)builder["Data Source"]).Trim('\'');
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _connection;
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
            // Only the Data Source of the connection string reaches SQLite, so keys such as a
            // password or a maximum database size are dropped, where SQL Server Compact applies
            // them.
            _connection = new SqliteConnection("Data Source=" + SqlCeEngine.DataSource(connectionString));
        }

        internal SqliteConnection SqliteConnection
        {
            get { return _connection; }
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                _connection.ConnectionString = "Data Source=" + SqlCeEngine.DataSource(value);
            }
        }

        public override string Database { get { return _connection.Database; } }
        public override string DataSource { get { return _connection.DataSource; } }
        public override string ServerVersion { get { return _connection.ServerVersion; } }
        public override ConnectionState State { get { return _connection.State; } }

        public override void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            _connection.Open();
        }

        public override void Close()
        {
            _connection.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _connection.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            SqlCeCommand command = new SqlCeCommand();
            command.Connection = this;
            return command;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _connection.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex TablesView = new Regex(@"INFORMATION_SCHEMA\.TABLES", RegexOptions.IgnoreCase);
        private static readonly Regex ColumnsView = new Regex(@"INFORMATION_SCHEMA\.COLUMNS", RegexOptions.IgnoreCase);
        private static readonly Regex CountCall = new Regex(@"\bCOUNT\s*\(", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command = new SqliteCommand();
        private SqlCeConnection _connection;

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get { return _command.CommandTimeout; }
            set { _command.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _command.UpdatedRowSource; }
            set { _command.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlCeConnection)value;
                _command.Connection = (_connection == null) ? null : _connection.SqliteConnection;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _command.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _command.Transaction; }
            // The transaction must be one that SqlCeConnection.BeginTransaction returned, which
            // here is a SqliteTransaction rather than a SqlCeTransaction.
            set { _command.Transaction = (SqliteTransaction)value; }
        }

        public override void Cancel()
        {
            _command.Cancel();
        }

        /// <summary>
        /// Does nothing in this stub, unlike SQL Server Compact, which prepares the command on the
        /// server side.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _command.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            _command.CommandText = ToSqlite(CommandText);
            return _command.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            _command.CommandText = ToSqlite(CommandText);
            return _command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            _command.CommandText = ToSqlite(CommandText);
            object result = _command.ExecuteScalar();
            if (result is long && CountCall.IsMatch(CommandText))
                return Convert.ToInt32(result);
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _command.Dispose();
            base.Dispose(disposing);
        }

        private static string ToSqlite(string sql)
        {
            sql = TablesView.Replace(sql, "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')");
            return ColumnsView.Replace(sql, "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.type AS DATA_TYPE " +
                "FROM sqlite_master AS m, pragma_table_info(m.name) AS c WHERE m.type = 'table')");
        }
    }

    public static class SqlCeParameterCollectionExtensions
    {
        public static DbParameter AddWithValue(this DbParameterCollection parameters, string parameterName, object value)
        {
            // Adds and returns a SqliteParameter, where SQL Server Compact's AddWithValue returns
            // a SqlCeParameter.
            SqliteParameter parameter = new SqliteParameter(parameterName, value);
            parameters.Add(parameter);
            return parameter;
        }
    }

    public sealed class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter()
        {
        }

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            EventHandler<RowUpdatingEventArgs> handler = RowUpdating;
            if (handler != null)
                handler(this, value);
        }
    }

    /// <summary>
    /// Builds the adapter's insert, update and delete commands from its select command.
    /// </summary>
    public sealed class SqlCeCommandBuilder : DbCommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter dataAdapter)
        {
            DataAdapter = dataAdapter;
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        protected override string GetParameterName(string parameterName)
        {
            return "@" + parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            if (adapter == DataAdapter)
                ((SqlCeDataAdapter)adapter).RowUpdating -= OnRowUpdating;
            else
                ((SqlCeDataAdapter)adapter).RowUpdating += OnRowUpdating;
        }

        private void OnRowUpdating(object sender, RowUpdatingEventArgs e)
        {
            RowUpdatingHandler(e);
        }
    }
}
