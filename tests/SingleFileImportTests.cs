/*
 * Tests for ImportHelp's single-file import: an ImportSettings object is serialized to import.xml,
 * loaded back with ImportHelp.LoadImportSettings and used to import files one by one.
 * WriteImportConfiguration is public because WaFFSTests also uses it for each folder instance's
 * import configuration.
 */
using System.IO;
using System.Net;
using System.Xml.Serialization;
using SPImportHelper;
using Xunit;

namespace Tests
{
    public class SingleFileImportTests
    {
        /// <summary>
        /// An import configuration into the sample site's Documents library, written as a file
        /// and read back as WaFFS reads it.
        /// </summary>
        public static string WriteImportConfiguration(string folder, string siteUrl, string list)
        {
            ImportSettings settings = new ImportSettings();
            // Thumbs.db is excluded so the test below can check that an excluded name is skipped
            // without error.
            settings.FileSystemImportSettings.SourceFileSettings.ExcludedFileNames.Add("Thumbs.db");
            settings.FileSystemImportSettings.DestinationListSettings.DestinationWebUrlAbsolute = siteUrl;
            settings.FileSystemImportSettings.DestinationListSettings.DestinationListName = list;
            // The folder is built from the list name, so the list's folder must carry the same
            // name as the list, as Documents does.
            settings.FileSystemImportSettings.DestinationListSettings.DestinationFolderUrlRelative = "/sites/import/" + list;
            string path = Path.Combine(folder, "import.xml");
            using (StreamWriter writer = new StreamWriter(path))
                new XmlSerializer(typeof(ImportSettings)).Serialize(writer, settings);
            return path;
        }

        static FileInfo NewFile(string name, string text)
        {
            // Each file gets its own new folder, so tests may reuse file names.
            string path = Path.Combine(TestSite.NewFolder(), name);
            File.WriteAllText(path, text);
            return new FileInfo(path);
        }

        [Fact]
        public void ImportSingleFileCopiesTheFileUnlessItsNameIsExcluded()
        {
            TestSite.Copy();
            ImportSettings settings = ImportHelp.LoadImportSettings(WriteImportConfiguration(TestSite.NewFolder(), TestSite.Url, "Documents"));

            ImportHelp.ImportSingleFile(settings, NewFile("report.txt", "quarterly figures"));
            ImportHelp.ImportSingleFile(settings, NewFile("Thumbs.db", "thumbnails"));

            Assert.Equal("quarterly figures", File.ReadAllText(Path.Combine(TestSite.Folder, "sites/import/Documents/report.txt")));
            Assert.NotNull(TestSite.Item("Documents", "/sites/import/Documents/report.txt"));
            // The excluded file raises nothing and leaves no file in the library.
            Assert.False(File.Exists(Path.Combine(TestSite.Folder, "sites/import/Documents/Thumbs.db")));
        }

        [Fact]
        public void ImportSingleFileToAWrongSiteUrlFails()
        {
            TestSite.Copy();
            // Only the site URL differs from a working configuration; importing then throws
            // WebException.
            ImportSettings settings = ImportHelp.LoadImportSettings(WriteImportConfiguration(TestSite.NewFolder(), "http://localhost:8765/sites/other", "Documents"));

            Assert.Throws<WebException>(() => ImportHelp.ImportSingleFile(settings, NewFile("report.txt", "x")));
        }
    }
}
