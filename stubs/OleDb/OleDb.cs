// Stand-in for System.Data.OleDb, which Mono does not implement: compiled into SPImportHelper (a
// type in source wins over the framework's, warning CS0436), it hands the work on to SQLite
// through Mono.Data.Sqlite. The connection string's Data Source is the SQLite file; its other
// keys (Provider) are ignored. SQLite reads the [bracketed] names and ? parameters of the SQL.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        VarChar = 200
    }

    public class OleDbConnection
    {
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder keys = new DbConnectionStringBuilder { ConnectionString = connectionString };
            DataSource = (string)keys["Data Source"];
        }

        internal string DataSource { get; private set; }

        internal SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + DataSource);
            connection.Open();
            return connection;
        }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<string> SourceColumns = new List<string>();

        /// <summary>
        /// Parameters are bound by position; name, type and size are not needed by SQLite.
        /// </summary>
        public void Add(string name, OleDbType oleDbType, int size, string sourceColumn)
        {
            SourceColumns.Add(sourceColumn);
        }
    }

    public class OleDbCommand
    {
        public OleDbCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public string CommandText { get; private set; }
        public int CommandTimeout { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();
    }

    public class OleDbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            SelectCommand = new OleDbCommand(selectCommandText) { Connection = new OleDbConnection(selectConnectionString) };
        }

        public OleDbCommand SelectCommand { get; set; }
        public OleDbCommand UpdateCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            using (SqliteConnection connection = SelectCommand.Connection.Open())
                return new SqliteDataAdapter(SelectCommand.CommandText, connection).Fill(dataSet);
        }

        /// <summary>
        /// Runs the update command for each changed row, its parameters taken from their source
        /// columns, then accepts the changes.
        /// </summary>
        public int Update(DataTable dataTable)
        {
            DataRow[] changed = dataTable.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Modified).ToArray();
            using (SqliteConnection connection = UpdateCommand.Connection.Open())
            {
                foreach (DataRow row in changed)
                {
                    using (SqliteCommand command = new SqliteCommand(UpdateCommand.CommandText, connection))
                    {
                        foreach (string column in UpdateCommand.Parameters.SourceColumns)
                            command.Parameters.Add(new SqliteParameter { Value = row[column] });
                        command.ExecuteNonQuery();
                    }
                    row.AcceptChanges();
                }
            }
            return changed.Length;
        }
    }
}
