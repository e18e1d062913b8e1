using System.IO;
using System.Xml.Serialization;
using SPImportHelper.Import;
using SPImportHelper.Settings;

namespace SPImportHelper
{
    /// <summary>
    /// An import configuration, as an XML file holds it.
    /// </summary>
    public class ImportSettings
    {
        public FileSystemImportSettings FileSystemImportSettings { get; set; } = new FileSystemImportSettings();
    }

    /// <summary>
    /// The calls that a host such as WaFFS makes.
    /// </summary>
    public static class ImportHelp
    {
        /// <summary>
        /// Reads an import configuration from its XML file.
        /// </summary>
        public static ImportSettings LoadImportSettings(string strFileNameAndPath)
        {
            XmlSerializer xs = new XmlSerializer(typeof(ImportSettings));
            using (FileStream fs = new FileStream(strFileNameAndPath, FileMode.Open, FileAccess.Read))
            {
                return (ImportSettings)xs.Deserialize(fs);
            }
        }

        public static void ImportSingleFile(ImportSettings importsettings, FileInfo fileinfo)
        {
            FileImport.SingleFileImport(importsettings.FileSystemImportSettings, fileinfo);
        }
    }
}
