/*
 * Reads the rows still marked for import from a single table through OLE DB and writes each row's
 * outcome back to that same table. Connect must run before Fill: it builds the data adapter with a
 * select command and an update command. Fill loads the dataset and exposes its first table.
 * ExceptionRow and SuccessfulRow change one loaded row by index and push the change to the
 * database straight away.
 */
using SPImportHelper.Settings;
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace SPImportHelper.Import
{
    class OleDbTableDataSetSource : OleDbDataSetSource
    {
        public OleDbTableDataSetSource(SourceDataSetSettings SourceDataSetSettings)
            : base(SourceDataSetSettings)
        {
        }

        public override void Connect()
        {
            // Doubling a closing bracket keeps a table name that contains "]" inside the bracketed
            // identifier. A null name becomes empty.
            string tablename = (_SourceDataSetSettings.OleDbTableSourceDataSetSettings.TableName ?? string.Empty).Replace("]", "]]");
            // Only rows whose status text equals the enum name for RowStatus.Import are loaded.
            string selectcommand = string.Format("select * from [{0}] where [ImportStatus] = '{1}'", tablename, Enum.GetName(typeof(RowStatus), RowStatus.Import));
            _OleDbDataAdapter = new OleDbDataAdapter(selectcommand, _SourceDataSetSettings.OleDbSourceDataSetSettings.ConnectionString);
            _OleDbDataAdapter.SelectCommand.CommandTimeout = 600000;


            // OLE DB matches parameters by position, so the three Add calls below must stay in the
            // same order as the "?" placeholders.
            OleDbCommand cmd = new OleDbCommand(string.Format("UPDATE [{0}] SET [Exception] = ?, [ImportStatus] = ? where [ImportKey] = ?", tablename));
            cmd.Parameters.Add("@Exception", OleDbType.VarChar, 255, "Exception");
            cmd.Parameters.Add("@ImportStatus", OleDbType.VarChar, 35, "ImportStatus");
            cmd.Parameters.Add("@ImportKey", OleDbType.VarChar, 255, "ImportKey");

            _OleDbDataAdapter.UpdateCommand = cmd;
            // The update command reuses the select command's connection.
            _OleDbDataAdapter.UpdateCommand.Connection = _OleDbDataAdapter.SelectCommand.Connection;

        }


        public override void Fill()
        {
            _OleDbDataAdapter.Fill(DataSet);
            DataTable = DataSet.Tables[0];
        }

        public override void ExceptionRow(int Row, string message)
        {
            DataTable.Rows[Row]["Exception"] = message;
            DataTable.Rows[Row]["ImportStatus"] = Enum.GetName(typeof(RowStatus), RowStatus.Exception);
            // Update sends every modified row of the table through the update command, which
            // matches each row by its ImportKey value.
            _OleDbDataAdapter.Update(DataTable);
        }

        public override void SuccessfulRow(int Row)
        {
            DataTable.Rows[Row]["Exception"] = string.Empty;
            DataTable.Rows[Row]["ImportStatus"] = Enum.GetName(typeof(RowStatus), RowStatus.Successful);
            _OleDbDataAdapter.Update(DataTable);
        }
    }
}
