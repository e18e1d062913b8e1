using SPImportHelper.Settings;
using System.Data;
using System.Data.OleDb;

namespace SPImportHelper.Import
{
    /// <summary>
    /// An OLE DB source of rows to import; each row's outcome is written back to the source.
    /// </summary>
    public abstract class OleDbDataSetSource
    {
        protected SourceDataSetSettings _SourceDataSetSettings;
        protected OleDbDataAdapter _OleDbDataAdapter;
        public DataSet DataSet = new DataSet();
        public DataTable DataTable;

        protected OleDbDataSetSource(SourceDataSetSettings SourceDataSetSettings)
        {
            _SourceDataSetSettings = SourceDataSetSettings;
        }

        public abstract void Connect();

        public abstract void Fill();

        public abstract void ExceptionRow(int Row, string message);

        public abstract void SuccessfulRow(int Row);
    }
}
