using System.Data;

namespace SPImportHelper.Helper
{
    /// <summary>
    /// Reads optional cells: an empty column name, a missing column or an empty cell gives the
    /// default.
    /// </summary>
    public static class DataHelper
    {
        public static string GetStringOrEmpty(DataRow datarow, string column)
        {
            if (string.IsNullOrEmpty(column) || !datarow.Table.Columns.Contains(column))
                return string.Empty;
            return datarow[column].ToString();
        }

        public static bool GetBooleanOrTrue(DataRow datarow, string column)
        {
            bool value;
            return bool.TryParse(GetStringOrEmpty(datarow, column), out value) ? value : true;
        }

        public static bool GetBooleanOrFalse(DataRow datarow, string column)
        {
            bool value;
            return bool.TryParse(GetStringOrEmpty(datarow, column), out value) && value;
        }
    }
}
