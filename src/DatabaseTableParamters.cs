/*
 * Bundles a data table with its default data and two syntax strings for one table. TableName is
 * copied from the table once, so renaming the table later leaves TableName unchanged.
 */
using System.Data;

namespace Maestro.Service
{
	/// <summary>
	/// Summary description for DatabaseParameters.
	/// </summary>
    public class DatabaseTableParamters
    {
        public DataTable dataTable;
        public DataTable DefaultData { get { return _defaultData; } }

        private DataTable _defaultData;
        public readonly string TableName;
        public readonly string SyntaxSelectStatement;
        public readonly string SyntaxTableSchema;

		public DatabaseTableParamters(DataTable table, DataTable defaultData, string syntaxSelectStatement, string syntaxTableSchema)
		{
			dataTable    = table;
            _defaultData = defaultData;
            // Reading table.TableName makes a null table throw NullReferenceException here.
            TableName    = table.TableName;
            SyntaxSelectStatement = syntaxSelectStatement;
            SyntaxTableSchema = syntaxTableSchema;
		}
	}
}
