using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Maestro.Service
{
    /// <summary>
    /// Brings a database table up to the columns of its DataTable.
    /// </summary>
    internal static class DatabaseSchema
    {
        private const string SyntaxSelectColumns = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tableName";

        /// <summary>
        /// Adds each column of dataTable that the database table lacks. Opens and closes the
        /// connection itself.
        /// </summary>
        public static void UpdateDatabaseTableSchema(DbConnection dbConnection, DbDataAdapter dbDataAdapter, DataTable dataTable)
        {
            dbConnection.Open();
            try
            {
                DataTable existingColumns = new DataTable();
                using (DbCommand selectCommand = dbConnection.CreateCommand())
                {
                    selectCommand.CommandText = SyntaxSelectColumns;
                    DbParameter tableName = selectCommand.CreateParameter();
                    tableName.ParameterName = "@tableName";
                    tableName.Value = dataTable.TableName;
                    selectCommand.Parameters.Add(tableName);
                    dbDataAdapter.SelectCommand = selectCommand;
                    dbDataAdapter.Fill(existingColumns);
                }

                HashSet<string> columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in existingColumns.Rows)
                {
                    columnNames.Add((string)row["COLUMN_NAME"]);
                }

                foreach (DataColumn column in dataTable.Columns)
                {
                    if (!columnNames.Contains(column.ColumnName))
                    {
                        using (DbCommand alterCommand = dbConnection.CreateCommand())
                        {
                            alterCommand.CommandText = String.Format("ALTER TABLE [{0}] ADD [{1}] {2}",
                                dataTable.TableName, column.ColumnName, SqlType(column.DataType));
                            alterCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
            finally
            {
                dbConnection.Close();
            }
        }

        private static string SqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return "bit";
                case TypeCode.Int32:
                    return "int";
                case TypeCode.Int64:
                case TypeCode.UInt32:
                    return "bigint";
                case TypeCode.DateTime:
                    return "datetime";
                default:
                    return "nvarchar(4000)";
            }
        }
    }
}
