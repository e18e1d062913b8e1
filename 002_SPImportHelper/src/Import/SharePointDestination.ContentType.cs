using System.Data;
using System.Linq;
using SPImportHelper.Helper;

namespace SPImportHelper.Import
{
    public partial class SharePointDestination
    {
        /// <summary>
        /// The list's content type named in the row's content type column, or null where the
        /// settings or the row name none (the list's default is used then).
        /// </summary>
        protected virtual void GetContentType(DataRow datarow)
        {
            _ContentType = null;
            string contenttypename = DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.ContentType);
            if (contenttypename == string.Empty)
                return;

            var contenttypes = _List.ContentTypes;
            _ClientContext.Load(contenttypes);
            _ClientContext.ExecuteQueryDefaultRetry();
            _ContentType = contenttypes.FirstOrDefault(ct => ct.Name == contenttypename);
        }
    }
}
